/*
 * Runs the CloudBlobStorage helpers against the Azurite fixture, which xUnit creates once for the
 * class. The tests cover masked and encrypted uploads read back, a JSON list sent through a SAS
 * URL, a raw unencrypted upload, and a DataTable written as CSV and read back as JSON rows.
 * Container builds an account from the fixture's credentials and endpoint and creates the named
 * container if it is missing. Key and IV are fixed byte sequences given to both the upload and the
 * read, so each round trip uses the same pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using AgentDataContracts;
using Knock.Tools;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Knock.Tests
{
    // Blob storage against Azurite.
    public class BlobStorageTests : IClassFixture<Azurite>
    {
        /// <summary>
        /// Bytes 1 to 32 for the key and, below, bytes 40 to 55 for the IV.
        /// </summary>
        private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        private static readonly byte[] IV = Enumerable.Range(40, 16).Select(i => (byte)i).ToArray();
        private readonly Azurite azurite;

        public BlobStorageTests(Azurite azurite)
        {
            this.azurite = azurite;
        }

        private CloudBlobContainer Container(string name)
        {
            // The fixture's endpoint serves blobs; the queue, table and file endpoints are left
            // null.
            var account = new CloudStorageAccount(new StorageCredentials(Azurite.Account, Azurite.Key), new Uri(azurite.Location), null, null, (Uri)null);
            var container = account.CreateCloudBlobClient().GetContainerReference(name);
            container.CreateIfNotExists();
            return container;
        }

        // A SAS URL for a new blob, as the server hands out for direct uploads.
        private string SasUrl(string blobName)
        {
            var blob = Container("direct").GetBlockBlobReference(blobName);
            // Signed for read, write and create for ten minutes; the signature's query string is
            // appended to the blob URI.
            return blob.Uri + blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Create,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddMinutes(10)
            });
        }

        /// <summary>
        /// Each file gets a new folder of its own, so a name can be reused across tests.
        /// </summary>
        private static string TempFileWith(string name, string text)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void UploadMasksEncryptsAndReadsBack()
        {
            // Account number 42 maps to the container clientfiles-42, as the asserted URI shows.
            var storage = new CloudBlobStorage(42, Azurite.Key, azurite.Location);
            var path = TempFileWith("app.log", "user=bob password=hunter2\nall good\n");
            // The file pattern matches the uploaded name, and the regex matches the password pair,
            // which reads back as ##MASKED##.
            var masks = new List<ClientMaskModel> { new ClientMaskModel { FilePattern = "*app.log*", RegexPattern = "password=\\S+" } };
            var metadata = new NameValueCollection { { "source", "agent" } };

            var uri = storage.Upload("logs/app.log", "text/plain", path, metadata, Key, IV, masks);

            Assert.Equal(azurite.Location + "/clientfiles-42/logs/app.log", uri);
            var stored = Container("clientfiles-42").GetBlockBlobReference("logs/app.log");
            stored.FetchAttributes();
            Assert.Equal("agent", stored.Metadata["source"]);
            // The stored bytes don't hold even the unmasked part of the text, because the upload
            // is encrypted.
            Assert.DoesNotContain("user=bob", Encoding.UTF8.GetString(DownloadBytes(stored)));

            // Reads the blob back into a local file with the same Key and IV.
            var file = storage.ReadBlobToFile(storage.GetBlobStorage(uri), Key, IV);
            Assert.Equal(new[] { "user=bob ##MASKED##", "all good" }, File.ReadAllLines(file.FileName));

            // A mask whose pattern does not parse fails the upload instead of sending the line unmasked.
            masks[0] = new ClientMaskModel { FilePattern = "*app.log*", RegexPattern = "password=(\\S+" };
            Assert.ThrowsAny<Exception>(() => storage.Upload("logs/bad.log", "text/plain", path, null, Key, IV, masks));
            // No blob is left behind by the failed upload.
            Assert.False(Container("clientfiles-42").GetBlockBlobReference("logs/bad.log").Exists());
        }

        [Fact]
        public void JsonListGoesUpBySasAndComesBack()
        {
            // Enough rows that the encrypted file goes up in blocks, with progress reports.
            var rows = Enumerable.Range(0, 3000).Select(i => new Row { Id = i, Name = Guid.NewGuid().ToString() }).ToList();
            var progress = new List<int>();

            // The SAS URL lets the static method upload without the account key; the callback
            // records each progress value, and the last one is 100.
            var uri = CloudBlobStorage.JsonListToCloud(rows, SasUrl("rows.json"), Key, IV, p => { progress.Add(p); return p; }, null);

            Assert.StartsWith(azurite.Location + "/direct/rows.json", uri);
            Assert.Equal(100, progress.Last());
            // The read goes by the URI without its SAS query, through an instance built with the
            // account key.
            var back = new CloudBlobStorage(1, Azurite.Key, azurite.Location).JsonCloudToList<Row>(uri.Split('?')[0], Key, IV);
            Assert.Equal(rows.Select(r => r.Name), back.Select(r => r.Name));
        }

        [Fact]
        public void RawUploadKeepsBytesAndMarksMetadata()
        {
            // 12000 lines, enough for more than one progress report.
            var text = string.Join("\n", Enumerable.Range(0, 12000).Select(i => "line " + i));
            var path = TempFileWith("raw.txt", text);
            var progress = new List<int>();

            var uri = CloudBlobStorage.UploadRaw(SasUrl("raw.txt"), "text/plain", path, null, p => { progress.Add(p); return p; });

            var blob = Container("direct").GetBlockBlobReference("raw.txt");
            blob.FetchAttributes();
            // A raw upload marks the blob's metadata with encryption=false and keeps the content
            // type and bytes unchanged.
            Assert.Equal("false", blob.Metadata["encryption"]);
            Assert.Equal("text/plain", blob.Properties.ContentType);
            Assert.Equal(text, Encoding.UTF8.GetString(DownloadBytes(blob)));
            Assert.True(progress.Count > 1);
            Assert.Equal(100, progress.Last());
            // A blank URL throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => CloudBlobStorage.UploadRaw(" ", null, path, null, null));
        }

        [Fact]
        public void TableToCsvToJson()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Note");
            // A comma inside a value and embedded quotes exercise CSV quoting; the DBNull row
            // reads back as an empty string.
            table.Rows.Add("a,b", "He said \"hi\"");
            table.Rows.Add("c", DBNull.Value);
            var csv = CloudBlobStorage.DataTableToCSV(table);

            var json = new CloudBlobStorage(1, Azurite.Key, azurite.Location).ReadCSVtoJsonList(csv.FileName);

            Assert.Equal(new[] { "{\"Name\":\"a,b\",\"Note\":\"He said \\\"hi\\\"\"}", "{\"Name\":\"c\",\"Note\":\"\"}" }, json);
            // Reading the CSV into JSON deletes the file.
            Assert.False(File.Exists(csv.FileName));
        }

        public class Row
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        private static byte[] DownloadBytes(CloudBlockBlob blob)
        {
            using (var ms = new MemoryStream())
            {
                blob.DownloadToStream(ms);
                return ms.ToArray();
            }
        }
    }
}
