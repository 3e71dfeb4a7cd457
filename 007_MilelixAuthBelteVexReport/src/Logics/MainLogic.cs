/*
 * Builds and sends a bug report. The user's details go into a text file in a per-user temporary
 * folder, and the log folder is zipped with that file added. The archive is then encrypted in
 * memory with AES-GCM and posted as a multipart upload. SendBugReportAsync drives every step,
 * empties the temporary folder at the start and on each exit path after the details file is
 * written, and reports the outcome in a message box.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Milelix.Auth.BelteVex.BluetoothLE;
using Milelix.Auth.BelteVex.Common.Logger;
using AesGcm = Milelix.Auth.BelteVex.BluetoothLE.AesGcm;

namespace Milelix.Auth.BelteVex.Report.Logics
{
    public class MainLogic
    {
        private const string Uri =
            "https://logs.vendor.example/report/add_log.php";
        private const string SupportEmail = "support@vendor.example";
        private const string LogDirectoryPath = "C:\\BelteVex";
        private const string ZipName = "temp.zip";
        private const string detailsFile = "report_details.txt";
        private const string temporaryDirectoryName = "BelteVexBugReport";
        /// <summary>
        /// Shared by every upload, so one client instance serves the whole process.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();

        public static async Task SendBugReportAsync(string name, string email, string description)
        {
            // Deleting first clears leftovers from an earlier run, since CreateFromDirectory fails
            // if the zip file already exists.
            CleanTemporaryDirectory();
            CreateTemporaryDirectory();
            var detailsFilePath = CreateTemporaryFilePath(detailsFile);
            var zipFilePath = CreateTemporaryFilePath(ZipName);
            CreateFileForDetails(name, email, description, detailsFilePath);

            try
            {
                // Zips everything under the log folder; the details file is then appended as a
                // root entry, so the archive holds the logs plus report_details.txt.
                ZipFile.CreateFromDirectory(LogDirectoryPath, zipFilePath);
                using (var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Update))
                {
                    archive.CreateEntryFromFile(detailsFilePath, detailsFile);
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IOException)
            {
                Logger.Error(e + "zipファイル作成に失敗");
                MessageBox.Show("zipファイル作成に失敗しました。", "エラー");
                CleanTemporaryDirectory();
                return;
            }

            try
            {
                // The encrypted stream is disposed once the upload completes or throws; any
                // failure here, including a non-success HTTP status, ends in the support-contact
                // message.
                using (var stream = EncryptedStream(zipFilePath))
                {
                    await UploadAsync(stream, name);
                }
                MessageBox.Show("ログの送信が完了しました。", "成功");
            }
            catch (Exception e)
            {
                Logger.Error(e + " :内部要因でアップロード失敗");
                MessageBox.Show(SupportEmail, "送信に失敗しました。下記にご連絡ください。");
            }
            finally
            {
                CleanTemporaryDirectory();
            }
        }

        private static void CreateTemporaryDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), temporaryDirectoryName);
            if (Directory.Exists(path))
            {
                return;
            }

            Directory.CreateDirectory(path);
        }

        private static string CreateTemporaryFilePath(string filename)
        {
            return Path.Combine(Path.GetTempPath(), temporaryDirectoryName, filename);
        }

        private static void CleanTemporaryDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), temporaryDirectoryName);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        private static void CreateFileForDetails(string name, string email, string description, string detailsFilePath)
        {
            var lines = new string[3] {name, email, description};

            File.WriteAllLines(detailsFilePath, lines);
        }

        private static async Task UploadAsync(Stream stream, string name)
        {
            // The uploaded file name joins a local timestamp to the second, the literal _log_ and
            // the user's name, ending in .dat.
            var filename = DateTime.Now.ToString("yyyyMMddHHmmss") + "_log_" + name + ".dat";
            var content = new MultipartFormDataContent();
            var streamContent = new StreamContent(stream);
            var header = string.Format("form-data; name=\"{0}\"; filename=\"{1}\"", "log_file",
                filename);
            // Each UTF-8 byte of the header becomes one char, so a name character that encodes to
            // three bytes appears as three chars in the Content-Disposition value.
            var bytes = Encoding.UTF8.GetBytes(header);
            var builder = new StringBuilder();
            foreach (var t in bytes)
            {
                builder.Append((char) t);
            }

            streamContent.Headers.Add("Content-Disposition", builder.ToString());
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(streamContent);

            var request = new HttpRequestMessage(HttpMethod.Post, Uri) {Content = content};
            var response = await httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        private static MemoryStream EncryptedStream(string filepath)
        {
            var memoryStream = new MemoryStream();
            var writer = new BinaryWriter(memoryStream);
            var file = File.ReadAllBytes(filepath);
            var nonce = AesGcm.GenerateRandomNonce();
            // The nonce is written ahead of the ciphertext, so the stream holds the nonce followed
            // by the EncryptAesGcm output.
            writer.Write(nonce); // ヘッダにnonceを埋め込む

            var seed = "<ENCRYPTION_SEED>";
            var iteration = 100;
            var bytes = Encoding.ASCII.GetBytes(seed);
            // The seed's ASCII bytes are hashed 100 times, each round over the previous digest,
            // and the final 32-byte SHA-256 digest becomes the key.
            for (var i = 0; i < iteration; i++)
            {
                bytes = sha256.ComputeHash(bytes);
            }

            writer.Write(AesGcm.EncryptAesGcm(file, bytes, nonce));
            // Rewinding is needed because StreamContent reads from the current position, which
            // after writing is the end of the data.
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
