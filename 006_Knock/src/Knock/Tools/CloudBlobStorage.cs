/*
 * Moves files and object lists to and from Azure blob storage. Uploads copy the local file through
 * MaskPasswords, which replaces regex matches in a temp file, then through
 * EncryptAndCompressUtility into a second temp file. That file is uploaded in one call or as
 * committed blocks, and the temp files are deleted in finally blocks. Downloads stream a blob
 * through DecryptAndDecompress into a temp file and parse it as one JSON object per line. Instance
 * members use the account name and key given to the constructor; the static upload methods build
 * the blob from its URL alone.
 */
namespace Knock.Tools
{
    using AgentDataContracts;

    using log4net;

    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Microsoft.WindowsAzure.Storage.Auth;

    using Newtonsoft.Json;

    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Data;
    using System.IO;
    using System.Text;
    using LumenWorks.Framework.IO.Csv;

    public class CloudBlobStorage
    {

        // Delegate used to hook up to Upload Progress Event
        public delegate void UploadProgressHandler(int progressPercentage);
        /// <summary>
        /// Raised only by Upload, after every block and once with 100 at the end. The static
        /// uploads report through their progressHandler argument instead.
        /// </summary>
        public event UploadProgressHandler UploadProgress;


        private static readonly ILog log = LogManager.GetLogger(typeof(CloudBlobStorage));

        int _SelectedClientId = 0;
        string _AzureContainerName;
        string _AzureStorageLocation;
        string _AzureStorageKey;

        public CloudBlobStorage(int selectedClientID
            , string azureStorageKey, string azureStorageLocation)
        {
            _SelectedClientId = selectedClientID;
            _AzureStorageKey = azureStorageKey;
            _AzureStorageLocation = azureStorageLocation;
            // Each client gets its own container. Client 42, for example, maps to
            // "clientfiles-42". Only Upload uses this name.
            _AzureContainerName = "clientfiles-" + _SelectedClientId.ToString();
        }

        #region JSON

        /// <summary>
        /// Writes each item as one JSON line into a temp file and sends that file through
        /// UploadDirect as text/plain with no metadata, returning the blob URI. The temp file is
        /// removed in the finally block whether or not the upload succeeds, and a failed delete is
        /// ignored. An empty list produces an empty file, which MaskPasswords passes through
        /// unchanged and which is uploaded in a single call.
        /// </summary>
        public static string JsonListToCloud<T>(List<T> list, string azureUrl, byte[] Key, byte[] IV, Func<int, int> progressHandler, List<ClientMaskModel> masks)
        {
            var tempFile = FileEx.GetTempFile();
            string uri = null;
            try
            {

                using (var sw = new StreamWriter(tempFile))
                {
                    foreach (var item in list)
                    {
                        sw.WriteLine(JsonConvert.SerializeObject(item));
                    }
                    sw.Close();
                }

                uri = UploadDirect(azureUrl, "text/plain", tempFile, null, Key, IV, progressHandler, masks);
            }
            catch (Exception ex)
            { 
                throw ex;  
            }
            finally
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch { }
            }
           
            return uri;
        }

        /// <summary>
        /// Reverses JsonListToCloud: the blob is decrypted into a temp file with the same Key and
        /// IV, and each line is deserialized as T. Lines that fail to deserialize are skipped
        /// silently, so the result can be shorter than the uploaded list.
        /// </summary>
        public List<T> JsonCloudToList<T>(string blobUri, byte[] Key, byte[] IV)
        {
            var blob = GetBlobStorage(blobUri);
            var destFile = ReadBlobToFile(blob, Key, IV);
            var list = new List<T>();

            string line;
            using (System.IO.StreamReader file = new System.IO.StreamReader(destFile.FileName))
            {

                while ((line = file.ReadLine()) != null)
                {
                    try
                    {
                        list.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<T>(line));
                    }
                    catch { }
                }
            }

            try
            {
                File.Delete(destFile.FileName);
            }
            catch { }


            return list;
        }

        #endregion

        #region BLOB IO

        // The storage location is an account name, for the cloud's HTTPS endpoints, or a blob
        // endpoint URL whose path ends in the account name, for a local storage server.
        private string AccountName
        {
            // LastIndexOf returns -1 for a plain account name, so Substring starts at 0 and
            // returns the whole string. That equality is what StorageAccount tests to choose the
            // cloud form.
            get { return _AzureStorageLocation.Substring(_AzureStorageLocation.LastIndexOf('/') + 1); }
        }

        private CloudStorageAccount StorageAccount(StorageCredentials credentials)
        {
            // A plain account name selects the account's default cloud endpoints over HTTPS.
            // Otherwise the location itself becomes the blob endpoint, and no queue or table
            // endpoint is set.
            if (AccountName == _AzureStorageLocation)
                return new CloudStorageAccount(credentials, true);
            return new CloudStorageAccount(credentials, new Uri(_AzureStorageLocation), null, null, (Uri)null);
        }

        /// <summary>
        /// The client is built only to lend its account credentials to a CloudBlob addressed by the
        /// absolute blobUri. That URI need not lie in this client's container.
        /// </summary>
        public CloudBlob GetBlobStorage(string blobUri)
        {
            CloudBlobClient cloudBlobClient;

            var storageCredentials =
                new StorageCredentials(AccountName, _AzureStorageKey);

            var cloudStorageAccount =
                StorageAccount(storageCredentials);

            cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();
            return new CloudBlob(new Uri(blobUri), cloudBlobClient.Credentials);

        }


        /// <summary>
        /// The caller owns the returned temp file and must delete it. JsonCloudToList does so after
        /// parsing.
        /// </summary>
        public FileEx.TempFile ReadBlobToFile(CloudBlob blob, byte[] Key, byte[] IV)
        {
            FileEx.TempFile tempFile;

            using (Stream blobStream = blob.OpenRead())
            {
                tempFile = EncryptAndCompressUtility.DecryptAndDecompress(blobStream, Key, IV);
                blobStream.Close();
            }
            return tempFile;
        }

        #endregion

        #region CSV

        /// <summary>
        /// Treats the first CSV row as headers and turns up to 1000 records into JSON object
        /// strings that map each header to its value. The input file is deleted afterwards, and a
        /// failed delete is ignored.
        /// </summary>
        public List<string> ReadCSVtoJsonList(string fileName)
        {
            var i = 0;
            const int limit = 1000;


            List<string> jsonList = new List<string>();

            using (var reader = new StreamReader(fileName))
            {
                using (var csv = new CsvReader(reader, true, ',')) // third pramater is the delimiter
                {

                    int fieldCount = csv.FieldCount;

                    string[] headers = csv.GetFieldHeaders();

                    Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();

                    // ReadNextRecord runs before the limit test, so once 1000 records are stored,
                    // one more record is read and then dropped.
                    while (csv.ReadNextRecord() && i < limit)
                    {
                        // One dictionary is reused for every record. This works because each
                        // record is serialized to a string before the next Clear.
                        jsonDictionary.Clear();

                        for (int j = 0; j < fieldCount; j++)
                        {
                            jsonDictionary.Add(headers[j], csv[j]);
                        }
                        jsonList.Add(Newtonsoft.Json.JsonConvert.SerializeObject(jsonDictionary));
                        i++;
                    }
                }
                reader.Close();
            }

            try
            {
                File.Delete(fileName);
            }
            catch { }

            return jsonList;

        }


        #endregion

        #region Upload Methods



        /// <summary>
        /// Uploads a file to an Azure blob.
        /// Blob should have a SAS url so no secret keys are required.
        /// </summary>
        /// <param name="blobUrl">AZURE blob url</param>
        /// <param name="localFilePath">LOCAL filepath</param>
        /// <param name="progressHandler">Progress Handler. Will respond with % progress</param>
        public static string UploadDirect(string blobUrl, string azureFileContentType, string localFilePath, NameValueCollection metadata, byte[] Key, byte[] IV
            , Func<int, int> progressHandler, List<ClientMaskModel> masks = null)
        {
            // Stays null until encryption succeeds. If an earlier step throws, the Delete in
            // finally fails on null and that failure is swallowed.
            FileEx.TempFile tempFile = null;
            string returnUri = null;

            try
            {

                CloudBlockBlob blob = new CloudBlockBlob(new Uri(blobUrl));
                if (azureFileContentType != null)
                {
                    blob.Properties.ContentType = azureFileContentType;
                }

                // Files of at most 10485 bytes after encryption go up in one UploadFromStream
                // call, and larger ones go as blocks. A 10486-byte file, for example, becomes a
                // single 256 KB block followed by a block-list commit.
                int chunkAt = 10485;
                log.Debug("Pre-Encryption/Compression");

                using (var fsInput = new FileStream(localFilePath
                , FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Item1 is either fsInput itself, when nothing is masked, or a stream over the
                    // masked temp file in Item2. When Item2 is null, the Delete in finally throws
                    // and is swallowed.
                    var masked = MaskPasswords(fsInput, localFilePath, masks);

                    var fs = masked.Item1;

                    try
                    {
                        // Encryption reads the masked copy, so clear-text matches never reach the
                        // encrypted temp file.
                        tempFile = EncryptAndCompressUtility.EncryptAndCompress(fs, Key, IV);

                        fs.Close();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Dispose();
                        }
                        try
                        {
                            File.Delete(masked.Item2.FileName);
                        }
                        catch { }
                    }
                }

                log.Debug("Post-Encryption/Compression");

                int progressPercentagged = 0;

                using (var fs = new FileStream(tempFile.FileName
                    , FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length <= chunkAt)
                    {
                        log.Debug("Uploading in one chunk");
                        blob.UploadFromStream(fs);
                    }
                    else
                    {
                        log.Debug("Uploading in multiple chunks");
                        // Each read takes up to 256 KB. A short read shrinks the buffer to the
                        // exact byte count, so the last block carries no stale bytes, and
                        // blockSize stays at that smaller size afterwards.
                        int pos = 0; int blockSize = 256 * 1024;

                        byte[] buffer = new byte[blockSize];
                        List<string> blocklist = new List<string>();
                        int blockId = 0;

                        fs.Position = pos;
                        int read = 0;
                        while (pos != fs.Length)
                        {
                            read = fs.Read(buffer, 0, blockSize);
                            if (read != buffer.Length)
                            {
                                blockSize = read;
                                var temp = new byte[read];
                                Array.Copy(buffer, temp, read);
                                buffer = temp;
                            }

                            // The ID is the Base64 of the 4-byte block counter, so every ID in
                            // this blob has the same length, as Azure requires.
                            string blockIdBase64 = Convert.ToBase64String(BitConverter.GetBytes(blockId));

                            blob.PutBlock(blockIdBase64,
                                new MemoryStream(buffer, true), null);

                            blocklist.Add(blockIdBase64);
                            blockId++;

                            pos += read;

                            if (progressHandler != null)
                            {
                                // The percentage is truncated and is only reported when it exceeds
                                // the last reported value by more than five. A 1 MB file in four
                                // blocks reports 25, 50, 75 and 100, and then 100 again after the
                                // commit.
                                int percentage = (int)(((decimal)(pos) / fs.Length) * 100);
                                if (percentage > progressPercentagged + 5)
                                {
                                    progressPercentagged = percentage;
                                    progressHandler.Invoke((int)(((decimal)(pos) / fs.Length) * 100));
                                }
                            }
                        }

                        // Blocks stay uncommitted and invisible until this call, which joins them
                        // in list order.
                        blob.PutBlockList(blocklist);

                        if (progressHandler != null)
                        {
                            progressHandler.Invoke(100);
                        }

                    }

                    fs.Close();
                }

                // Metadata is sent in a separate request after the content. A failure here throws
                // after the content is already stored.
                if (metadata != null)
                {
                    foreach (string key in metadata) blob.Metadata.Add(key, metadata[key]);
                    blob.SetMetadata();
                }

                returnUri = blob.Uri.ToString();
                blob = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                log.Debug("Deleting temp file");
                try
                {
                    File.Delete(tempFile.FileName);
                }
                catch { }
            }

            log.Debug("UploadFile process complete");
            return returnUri;

        }

        /// <summary>
        /// Uploads a file to an Azure blob.
        /// </summary>
        /// <param name="azureFileName">AZURE filepath</param>
        /// <param name="localFilePath">LOCAL filepath</param>
        public string Upload(string azureFileName, string azureFileContentType, string localFilePath, NameValueCollection metadata, byte[] Key, byte[] IV, List<ClientMaskModel> masks = null)
        {
            // Uses the account key and the client container. Each call also creates the container
            // if it is missing and resets its public access to Off before writing azureFileName.
            FileEx.TempFile tempFile = null;
            string returnUri = null;

            try
            {

                CloudBlobClient cloudBlobClient;

                var storageCredentials =
                    new StorageCredentials(AccountName, _AzureStorageKey);

                var cloudStorageAccount =
                    StorageAccount(storageCredentials);

                cloudBlobClient = cloudStorageAccount.CreateCloudBlobClient();

                CloudBlobContainer container = cloudBlobClient.GetContainerReference(_AzureContainerName);
                container.CreateIfNotExists();

                var blobPermissions = container.GetPermissions();
                blobPermissions.PublicAccess = BlobContainerPublicAccessType.Off;
                container.SetPermissions(blobPermissions);

                CloudBlockBlob blob = container.GetBlockBlobReference(azureFileName);
                if (azureFileContentType != null)
                {
                    blob.Properties.ContentType = azureFileContentType;
                }

                // The single-call threshold here is 1 MB, larger than the 10485 bytes used by the
                // static uploads.
                int chunkAt = 1048576; //1mb
                log.Debug("Pre-Encryption/Compression");

                using (var fsInput = new FileStream(localFilePath
                , FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var masked = MaskPasswords(fsInput, localFilePath, masks);

                    var fs = masked.Item1;

                    try
                    {
                        tempFile = EncryptAndCompressUtility.EncryptAndCompress(fs, Key, IV);

                        fs.Close();
                    }
                    catch (System.Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Dispose();
                        }
                        try
                        {
                            File.Delete(masked.Item2.FileName);
                        }
                        catch { }
                    }
                }

                log.Debug("Post-Encryption/Compression");

                using (var fs = new FileStream(tempFile.FileName
                    , FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length <= chunkAt)
                    {
                        log.Debug("Uploading in one chunk");
                        blob.UploadFromStream(fs);
                    }
                    else
                    {
                        log.Debug("Uploading in multiple chunks");
                        int pos = 0; int blockSize = 256 * 1024;
                        byte[] buffer = new byte[blockSize];
                        List<string> blocklist = new List<string>();
                        int blockId = 0;

                        fs.Position = pos;
                        int read = 0;
                        while (pos != fs.Length)
                        {
                            read = fs.Read(buffer, 0, blockSize);
                            if (read != buffer.Length)
                            {
                                blockSize = read;
                                var temp = new byte[read];
                                Array.Copy(buffer, temp, read);
                                buffer = temp;
                            }

                            string blockIdBase64 = Convert.ToBase64String(BitConverter.GetBytes(blockId));
                            blob.PutBlock(blockIdBase64,
                                new MemoryStream(buffer, true), null);
                            blocklist.Add(blockIdBase64);
                            blockId++;

                            pos += read;

                            // Unlike UploadDirect, progress is raised after every block with no
                            // five-point throttle.
                            if (UploadProgress != null)
                            {
                                UploadProgress((int)(((decimal)(pos) / fs.Length) * 100));
                            }
                        }
                        blob.PutBlockList(blocklist);
                    }
                    fs.Close();
                }

                if (metadata != null)
                {
                    foreach (string key in metadata) blob.Metadata.Add(key, metadata[key]);
                    blob.SetMetadata();
                }

                // Fires after metadata on both paths. For a single-call upload it is the only
                // event raised.
                if (UploadProgress != null)
                {
                    UploadProgress(100);
                }

                returnUri = blob.Uri.ToString();
                blob = null;


            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                log.Debug("Deleting temp file");
                try
                {
                    File.Delete(tempFile.FileName);
                }
                catch { }
            }

            log.Debug("UploadFile process complete");
            return returnUri;

        }

        /// <summary>
        /// Returns the stream to read from and the temp file that backs it. When there is no input
        /// or no masks, the same stream comes back with a null file. Otherwise only masks whose
        /// FilePattern matches path by IsFileSystemMatch are applied, and the copy is made even
        /// when none match.
        /// </summary>
        public static Tuple<FileStream, FileEx.TempFile> MaskPasswords(FileStream fsInput, string path, List<ClientMaskModel> masks)
        {
            if (fsInput == null || fsInput.Length == 0 || masks == null || masks.Count == 0)
            {
                return new Tuple<FileStream, FileEx.TempFile>(fsInput, null);
            }

            var useMasks = new List<ClientMaskModel>();

            // only the masks whose file pattern matches this path are applied
            foreach (var mask in masks)
            {
                if (mask.FilePattern != null && mask.RegexPattern != null && path.IsFileSystemMatch(mask.FilePattern))
                {
                    useMasks.Add(mask);
                }
            }

            string maskPattern = "##MASKED##";

            var tempFilePath = FileEx.GetTempFile();

            FileStream fsOut = null;

            try
            {
                fsOut = new FileStream(tempFilePath
                    , FileMode.OpenOrCreate, FileAccess.ReadWrite);

                // The writer is deliberately not disposed, because that would close fsOut, which
                // is returned open.
                var sw = new StreamWriter(fsOut);
                // Disposing the reader also closes fsInput, so the caller's stream cannot be read
                // again afterwards.
                using (var sr = new StreamReader(fsInput))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // Masks apply in list order, so a later pattern sees earlier replacements.
                        // Whitespace-only lines are left alone, and a mask that throws, or whose
                        // pattern does not parse, fails the copy. Line endings become
                        // Environment.NewLine.
                        foreach (var mask in useMasks)
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                line = mask.GetRegEx().Replace(line, maskPattern);
                            }
                        }

                        sw.WriteLine(line);
                    }
                }
                // Without this flush, buffered lines at the end would not reach the file before
                // the caller reads fsOut.
                sw.Flush();
            }
            catch (Exception ex)
            {
                // On failure, the half-written temp file is closed and deleted before rethrowing,
                // so no file is left for the caller.
                log.Error(ex);
                if (fsOut != null)
                    fsOut.Dispose();
                File.Delete(tempFilePath);
                throw ex;
            }

            // Rewinds the stream, since writing left the position at the end and the caller reads
            // from the start.
            if (fsOut != null)
                fsOut.Seek(0, SeekOrigin.Begin);

            return new Tuple<FileStream, FileEx.TempFile>(fsOut, new FileEx.TempFile(tempFilePath));
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Writes the table as CSV to a temp file that the caller must delete. Every header and
        /// value is quoted, inner quotes are doubled, and DBNull becomes an empty string. For
        /// example, He said "hi" is written as "He said ""hi""". Values use ToString, so numbers
        /// and dates follow the current culture.
        /// </summary>
        public static FileEx.TempFile DataTableToCSV(DataTable dt)
        {
            var tempFile = FileEx.GetTempFile();

            using (var writer = new StreamWriter(tempFile))
            {
                StringBuilder headerValues = new StringBuilder();
                foreach (DataColumn column in dt.Columns)
                {
                    headerValues.AppendFormat("\"{0}\",", column.ColumnName.Replace("\"", "\"\""));
                }
                // Every field ends with a closing quote and a comma, so TrimEnd only strips the
                // comma after the last field.
                writer.WriteLine(headerValues.ToString().TrimEnd(','));

                foreach (DataRow row in dt.Rows)
                {
                    StringBuilder itemValues = new StringBuilder();
                    for (int i = 0; i < row.Table.Columns.Count; i++)
                    {
                        string itemValue = "";
                        if (row[i] != DBNull.Value)
                        {
                            itemValue = row[i].ToString();
                        }
                        itemValues.AppendFormat("\"{0}\",", itemValue.Replace("\"", "\"\""));
                    }
                    writer.WriteLine(itemValues.ToString().TrimEnd(','));
                }

                writer.Close();
            }

            return new FileEx.TempFile { FileName = tempFile };
        }

        #endregion


        // Uploads the file as it is, without masking, compression or encryption
        public static string UploadRaw(string blobUrl, string azureFileContentType, string localFilePath, NameValueCollection metadata, Func<int, int> progressHandler)
        {
            if (string.IsNullOrWhiteSpace(blobUrl)) { throw new ArgumentNullException("blobUrl"); }
            // The caller's collection is changed in place. If it already has an "encryption" key,
            // Add appends a second value to it instead of replacing it.
            if (metadata == null) { metadata = new NameValueCollection(); }
            metadata.Add("encryption", "false");


            string returnUri = null;

            try
            {

                CloudBlockBlob blob = new CloudBlockBlob(new Uri(blobUrl));
                if (azureFileContentType != null)
                {
                    blob.Properties.ContentType = azureFileContentType;
                }

                // Uses the same threshold and progress throttling as UploadDirect, but with
                // 85000-byte blocks. There are no temp files here, so no cleanup step is needed.
                int chunkAt = 10485;
                int progressPercentagged = 0;

                using (var fs = new FileStream(localFilePath
                    , FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length <= chunkAt)
                    {
                        log.Debug("Uploading in one chunk");
                        blob.UploadFromStream(fs);
                    }
                    else
                    {
                        log.Debug("Uploading in multiple chunks");
                        int pos = 0; int blockSize = 85000;

                        byte[] buffer = new byte[blockSize];
                        List<string> blocklist = new List<string>();
                        int blockId = 0;

                        fs.Position = pos;
                        int read = 0;
                        while (pos != fs.Length)
                        {
                            read = fs.Read(buffer, 0, blockSize);
                            if (read != buffer.Length)
                            {
                                blockSize = read;
                                var temp = new byte[read];
                                Array.Copy(buffer, temp, read);
                                buffer = temp;
                            }

                            string blockIdBase64 = Convert.ToBase64String(BitConverter.GetBytes(blockId));

                            blob.PutBlock(blockIdBase64,
                                new MemoryStream(buffer, true), null);

                            blocklist.Add(blockIdBase64);
                            blockId++;

                            pos += read;

                            if (progressHandler != null)
                            {
                                int percentage = (int)(((decimal)(pos) / fs.Length) * 100);
                                if (percentage > progressPercentagged + 5)
                                {
                                    progressPercentagged = percentage;
                                    progressHandler.Invoke((int)(((decimal)(pos) / fs.Length) * 100));
                                }
                            }
                        }

                        blob.PutBlockList(blocklist);

                        if (progressHandler != null)
                        {
                            progressHandler.Invoke(100);
                        }

                    }
                    fs.Close();
                }

                // Always true here, because metadata was replaced or extended above. The
                // encryption flag is therefore always stored.
                if (metadata != null)
                {
                    foreach (string key in metadata) blob.Metadata.Add(key, metadata[key]);
                    blob.SetMetadata();
                }

                returnUri = blob.Uri.ToString();
                blob = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            log.Debug("UploadFile process complete");
            return returnUri;

        }

    }
}
