// Stand-in for the Web API compression handler packages (not served here): ServerCompressionHandler
// with GZipCompressor and DeflateCompressor, compressing a response for a client whose
// Accept-Encoding names the compressor's encoding, through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Extensions.Compression.Core;
using System.Net.Http.Extensions.Compression.Core.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http.Extensions.Compression.Core.Interfaces
{
	public interface ICompressor
	{
		/// <summary>
		/// The Content-Encoding token, such as "gzip".
		/// </summary>
		string EncodingType { get; }

		Stream CreateCompressionStream(Stream output);
	}
}

namespace System.Net.Http.Extensions.Compression.Core.Compressors
{
	public class GZipCompressor : ICompressor
	{
		public string EncodingType => "gzip";
		public Stream CreateCompressionStream(Stream output) => new GZipStream(output, CompressionMode.Compress, true);
	}

	public class DeflateCompressor : ICompressor
	{
		public string EncodingType => "deflate";
		public Stream CreateCompressionStream(Stream output) => new DeflateStream(output, CompressionMode.Compress, true);
	}
}

namespace System.Net.Http.Extensions.Compression.Core
{
	/// <summary>
	/// Wraps content, keeping its headers, and writes it through the compressor.
	/// </summary>
	public class CompressedContent : HttpContent
	{
		private readonly HttpContent _content;
		private readonly ICompressor _compressor;

		public CompressedContent(HttpContent content, ICompressor compressor)
		{
			_content = content;
			_compressor = compressor;
			foreach (var header in content.Headers.Where(h => h.Key != "Content-Length"))
				Headers.TryAddWithoutValidation(header.Key, header.Value);
			Headers.ContentEncoding.Add(compressor.EncodingType);
		}

		protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
		{
			using (var compressed = _compressor.CreateCompressionStream(stream))
				await _content.CopyToAsync(compressed);
		}

		protected override bool TryComputeLength(out long length)
		{
			length = -1;
			return false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_content.Dispose();
			base.Dispose(disposing);
		}
	}
}

namespace Microsoft.AspNet.WebApi.Extensions.Compression.Server
{
	public class ServerCompressionHandler : DelegatingHandler
	{
		private readonly ICompressor[] _compressors;

		public ServerCompressionHandler(params ICompressor[] compressors)
		{
			_compressors = compressors;
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var response = await base.SendAsync(request, cancellationToken);
			if (response.Content == null || response.Content.Headers.ContentEncoding.Any())
				return response;

			var accepted = request.Headers.AcceptEncoding.Where(e => e.Quality != 0).Select(e => e.Value).ToList();
			// Content of any size is compressed here, unlike the package's handler, which leaves
			// content smaller than its size threshold uncompressed.
			var compressor = _compressors.FirstOrDefault(c => accepted.Contains(c.EncodingType, StringComparer.OrdinalIgnoreCase));
			if (compressor != null)
				response.Content = new CompressedContent(response.Content, compressor);
			return response;
		}
	}
}
