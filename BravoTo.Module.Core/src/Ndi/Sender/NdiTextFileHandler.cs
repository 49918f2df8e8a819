/*
 * Manages one text file per sender and remembers the file's path after creating it, so content can
 * later be written and read and the file deleted. Create removes any previous file before making a
 * new empty one. A failed create leaves no path, which turns SetFileContent and GetFileContent
 * into no-ops. All file operations are serialized by a lock on the instance.
 */
using System;
using System.IO;
using Serilog;

namespace BravoTo.Module.Core.Ndi.Sender
{
    internal class NdiTextFileHandler : IDisposable
    {
        private ILogger _logger;
        private string _filePath;


        public NdiTextFileHandler(ILogger logger)
        {
            _logger = logger;
        }


        public void Dispose()
        {
            Delete();
        }

        public void Create(string basePath, string senderName)
        {
            // Each call adds the sender name as context to the logger that is kept for later
            // warnings.
            _logger = _logger.ForContext("SenderName", senderName);
            lock (this)
            {
                // The old file is removed first, so renaming a sender does not leave its previous
                // file behind.
                DeleteFile(_filePath);
                _filePath = null;

                var filePath = GetFilePath(basePath, senderName);

                try
                {
                    File.Create(filePath).Close();

                    // The path is stored only after the file exists, so later writes and reads
                    // never target a file this method failed to create.
                    _filePath = filePath;
                }
                catch (Exception e)
                {
                    _logger
                        .ForContext("FilePath", filePath)
                        .Warning(e, "Error on creating NDI textfile.");
                }
            }
        }

        public void Delete()
        {
            lock (this)
            {
                DeleteFile(_filePath);
                _filePath = null;
            }
        }

        public void SetFileContent(string content)
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(_filePath))
                {
                    return;
                }

                try
                {
                    File.WriteAllText(_filePath, content);
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Update file content of NDI textfile.");
                }
            }
        }

        public string GetFileContent()
        {
            var content = "";
            lock (this)
            {
                if (string.IsNullOrEmpty(_filePath))
                {
                    // Returns an empty string when no file is active or when reading fails.
                    return content;
                }

                try
                {
                    content = File.ReadAllText(_filePath);
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Read file content of NDI textfile.");
                }
            }

            return content;
        }

        private string GetFilePath(string basePath, string senderName)
        {
            // Example: "Cam (Studio 2) - OUT 01" becomes "Cam (Studio 2) - OUT 01.txt"; a name
            // that already ends in .txt is left unchanged.
            if (!senderName.EndsWith(".txt"))
            {
                senderName += ".txt";
            }

            if (string.IsNullOrEmpty(basePath))
            {
                // Without a configured base path, files go into an "NDI Text Files" folder under
                // the process's current directory.
                basePath = Path.Combine(Directory.GetCurrentDirectory(), "NDI Text Files");
            }

            if (!Directory.Exists(basePath))
            {
                try
                {
                    Directory.CreateDirectory(basePath);
                }
                catch (Exception e)
                {
                    // A failed directory creation is only logged; the path is still returned, and
                    // the later File.Create failure is caught and logged by Create.
                    _logger
                        .ForContext("BasePath", basePath)
                        .Warning(e, "Create directory for NDI text files failed.");
                }
            }

            return Path.Combine(basePath, senderName);
        }

        private void DeleteFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception e)
            {
                // Deletion failures are logged only at Debug level and do not stop Create from
                // making the new file.
                _logger
                    .ForContext("FilePath", path)
                    .Debug(e, "Error on deleting NDI text file.");
            }
        }
    }
}
