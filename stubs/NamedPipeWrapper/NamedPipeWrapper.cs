// Stand-in for NamedPipeWrapper, an open-source library of typed named pipe servers and clients
// that is not served: only the members the dashboard and its assembly mapper call. A message is
// one binary-serialized object after its length; the server answers each with a byte once its
// handlers have run, so a client's PushMessage returns only after the message was handled.
// Over System.IO.Pipes in byte mode; Mono on Linux serves a pipe as the Unix domain socket
// /tmp/CoreFxPipe_<name> and has no message mode.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace NamedPipeWrapper
{
	/// <summary>
	/// One client connected to a server.
	/// </summary>
	public class NamedPipeConnection<T>
	{
		internal readonly PipeStream Stream;

		internal NamedPipeConnection(PipeStream stream)
		{
			Stream = stream;
		}

		internal static void Write(PipeStream stream, T message)
		{
			var body = new MemoryStream();
			new BinaryFormatter().Serialize(body, message);
			stream.Write(BitConverter.GetBytes((int)body.Length), 0, 4);
			body.WriteTo(stream);
			stream.Flush();
		}

		/// <summary>
		/// False when the other side closed the pipe before a new message.
		/// </summary>
		internal static bool TryRead(PipeStream stream, out T message)
		{
			message = default(T);
			byte[] length = ReadBytes(stream, 4);
			if (length == null) return false;
			byte[] body = ReadBytes(stream, BitConverter.ToInt32(length, 0));
			if (body == null) throw new EndOfStreamException("The pipe closed inside a message");
			message = (T)new BinaryFormatter().Deserialize(new MemoryStream(body));
			return true;
		}

		private static byte[] ReadBytes(PipeStream stream, int count)
		{
			var bytes = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(bytes, read, count - read)) == 0) return null;
			return bytes;
		}
	}

	/// <summary>
	/// Listens on a pipe name for any number of clients and raises ClientMessage for each message,
	/// on the thread that reads that client.
	/// </summary>
	public class NamedPipeServer<T>
	{
		private readonly string _pipeName;
		private readonly List<PipeStream> _streams = new List<PipeStream>();
		private volatile bool _running;

		public event Action<NamedPipeConnection<T>, T> ClientMessage;
		public event Action<Exception> Error;

		public NamedPipeServer(string pipeName)
		{
			_pipeName = pipeName;
		}

		/// <summary>
		/// The pipe exists when Start returns, so a client started next finds it.
		/// </summary>
		public void Start()
		{
			_running = true;
			NamedPipeServerStream first = Listen();
			new Thread(() => Accept(first)) { IsBackground = true, Name = "pipe " + _pipeName }.Start();
		}

		/// <summary>
		/// Closes the pipe and every connection; messages not yet read are lost.
		/// </summary>
		public void Stop()
		{
			_running = false;
			lock (_streams)
			{
				_streams.ForEach(s => s.Dispose());
				_streams.Clear();
			}
		}

		private NamedPipeServerStream Listen()
		{
			var stream = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
			lock (_streams)
			{
				// Stopped meanwhile: the stream's wait ends at once.
				if (_running) _streams.Add(stream);
				else stream.Dispose();
			}
			return stream;
		}

		private void Accept(NamedPipeServerStream stream)
		{
			try
			{
				while (_running)
				{
					stream.WaitForConnection();
					var connection = new NamedPipeConnection<T>(stream);
					new Thread(() => Read(connection)) { IsBackground = true }.Start();
					stream = Listen();
				}
			}
			catch (Exception ex)
			{
				if (_running) Error?.Invoke(ex);
			}
		}

		private void Read(NamedPipeConnection<T> connection)
		{
			try
			{
				while (NamedPipeConnection<T>.TryRead(connection.Stream, out T message))
				{
					ClientMessage?.Invoke(connection, message);
					connection.Stream.WriteByte(1);
					connection.Stream.Flush();
				}
			}
			catch (Exception ex)
			{
				if (_running) Error?.Invoke(ex);
			}
			finally
			{
				lock (_streams) _streams.Remove(connection.Stream);
				connection.Stream.Dispose();
			}
		}
	}

	/// <summary>
	/// Sends messages to a server's pipe.
	/// </summary>
	public class NamedPipeClient<T>
	{
		private readonly NamedPipeClientStream _stream;

		public NamedPipeClient(string pipeName)
		{
			_stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
		}

		/// <summary>
		/// Connects, waiting up to the timeout for the server; TimeoutException when none came.
		/// </summary>
		public void Start(int timeoutMilliseconds)
		{
			_stream.Connect(timeoutMilliseconds);
		}

		/// <summary>
		/// Returns once the server has handled the message.
		/// </summary>
		public void PushMessage(T message)
		{
			NamedPipeConnection<T>.Write(_stream, message);
			if (_stream.ReadByte() < 0) throw new EndOfStreamException("The server closed the pipe");
		}

		public void Stop()
		{
			_stream.Dispose();
		}
	}
}
