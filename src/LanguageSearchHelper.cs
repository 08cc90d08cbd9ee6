/*
 * Finds locale JSON files named after language codes under the application base directory and
 * under extra folders from configuration, then copies them into a temporary tree and zips it into
 * a timestamped backup. SearchResource must run before BackupAsync: it stores the configuration
 * that the lazily built folder list reads, and it fills each JsonFolder's Files list that
 * BackupAsync walks. The shared temporary folder is cleared at the start of each search and after
 * a successful archive. LanguageWriter separately builds one JSON object in memory and saves it to
 * a stream or a file.
 */
using BootstrapBlazor.Components;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;
using System.Text.Json;
using PelteTor.Common;
using PelteTor.Logger;

namespace Pelbenor.Components.Core
{
    internal static class LanguageSearchHelper
    {
        /// <summary>
        /// Built on first access only, so the configuration set at that moment fixes the folder
        /// list; later SearchResource calls reuse the same JsonFolder objects.
        /// </summary>
        private static readonly Lazy<List<JsonFolder>> _folders = new Lazy<List<JsonFolder>>(GetFolder);

        private static IConfiguration? _configuration;

        private static List<JsonFolder> GetFolder()
        {
            // The base directory entry comes first with an empty category, so its files get no
            // prefix in names or backup paths.
            var list = new List<JsonFolder>() { new JsonFolder() { Category = "", Path = AppContext.BaseDirectory } };
            if (_configuration != null)
            {
                var section = _configuration.GetSection("TranslateFileFolder");
                if (section.Exists())
                {
                    // Reads two levels below the section: each grandchild key becomes the category
                    // and its value the path, so TranslateFileFolder:Group:Plugins set to a folder
                    // gives category Plugins. A missing value leaves Path null, which the
                    // empty-path check in SearchResource skips.
                    list.AddRange(section.GetChildren().SelectMany(sec => sec.GetChildren().Select(i => new JsonFolder() { Category = i.Key, Path = i.Value })));
                }
            }
            return list;
        }

        public static List<JsonFolder> SearchResource(this IConfiguration configuration, List<string>? languages = null)
        {
            // Removes a temporary tree left behind when an earlier archive step failed, so a new
            // backup starts empty.
            DeleteBackupFolder();
            _configuration = configuration;

            var folders = _folders.Value;
            var ls = languages ?? new List<string>(1) { "en-US" };
            foreach (var folder in folders)
            {
                // Clearing first stops repeated searches from piling up paths; a language listed
                // twice still adds its files twice.
                folder.Files.Clear();
                foreach (string language in ls)
                {
                    if (!string.IsNullOrEmpty(folder.Path) && Directory.Exists(folder.Path))
                    {
                        // Matches language + ".json" in every subfolder, ignoring case, so en-US
                        // picks up both Locales/en-US.json and Sub/EN-us.json.
                        var files = Directory.EnumerateFiles(folder.Path, language + ".json", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true });
                        folder.Files.AddRange(files);
                    }
                }
            }
            return folders;
        }

        public static string FormatFileName(string category, string path, string fileName)
        {
            if (!string.IsNullOrEmpty(category))
            {
                // Example: category Plugins, path C:\ext and file C:\ext\Locales\zh-CN.json give
                // (Plugins)\Locales\zh-CN.json.
                return "(" + category + ")" + fileName.Replace(path, "", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                return fileName.Replace(path, "", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static async Task BackupAsync(IZipArchiveService zipArchiveService, List<SelectedItem> languages)
        {
            var folders = _folders.Value;
            var rootFolder = mConfig.GetRootPath();
            var tempPath = Path.Combine(rootFolder, "LocalesBackup-Temp");
            foreach (var folder in folders)
            {
                foreach (var file in folder.Files)
                {
                    if (File.Exists(file))
                    {
                        var dir = Path.GetDirectoryName(file)?.Replace(folder.Path, "", StringComparison.OrdinalIgnoreCase) ?? "";
                        // Keeps the file's location relative to its source folder. Example: folder
                        // /app with category Ext and file /app/Locales/en-US.json gives
                        // LocalesBackup-Temp/(Ext)/Locales/en-US.json; with an empty category the
                        // (Ext) segment is dropped.
                        var backupFile = Path.Combine(tempPath, string.IsNullOrEmpty(folder.Category) ? "" : "(" + folder.Category + ")", dir.TrimStart(['\\', '/']), Path.GetFileName(file));

                        var backupFileDir = Path.GetDirectoryName(backupFile);
                        try
                        {
                            if (!string.IsNullOrEmpty(backupFileDir) && !Directory.Exists(backupFileDir))
                            {
                                Directory.CreateDirectory(backupFileDir);
                            }

                            Log.Info($"Locale Backup: copy {file} to {backupFile}");
                            File.Copy(file, backupFile, true);            // copy file

                            // append file
                            foreach (var item in languages)
                            {
                                // Each selected language's file from the same source folder is
                                // copied next to the backed-up file, if it exists.
                                var fileName = item.Value + ".json";
                                var backupDir = Path.GetDirectoryName(file);
                                var appendFile = Path.Combine(backupDir!, fileName);
                                if (File.Exists(appendFile))
                                {
                                    File.Copy(appendFile, Path.Combine(backupFileDir!, fileName), true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is logged and the loop goes on with the
                            // remaining files.
                            Log.Error(ex);
                        }
                    }
                }
            }

            if (Directory.Exists(tempPath))
            {
                // The name has minute resolution, so a second backup in the same minute deletes
                // and replaces the earlier zip.
                var zipFile = Path.Combine(rootFolder, "Locales_backup", $"Locales_{DateTime.Now:yyMMdd_HHmm}.zip");
                var parentFolder = Path.GetDirectoryName(zipFile);
                try
                {
                    if (!Directory.Exists(parentFolder) && !string.IsNullOrEmpty(parentFolder))
                    {
                        Directory.CreateDirectory(parentFolder);
                    }
                    if (File.Exists(zipFile))
                    {
                        File.Delete(zipFile);
                    }
                    await zipArchiveService.ArchiveDirectoryAsync(zipFile, tempPath, CompressionLevel.Optimal, false, null);
                    // Runs only after archiving succeeds; on failure the temporary tree stays
                    // until the next search clears it.
                    DeleteBackupFolder();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }

        private static void DeleteBackupFolder()
        {
            var rootFolder = mConfig.GetRootPath();
            var folder = Path.Combine(rootFolder, "LocalesBackup-Temp");
            if (Directory.Exists(folder))
            {
                try
                {
                    Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
        }
    }

    internal class JsonFolder
    {
        public string? Category { get; set; }

        public string Path { get; set; } = null!;

        /// <summary>
        /// Filled by SearchResource and read by BackupAsync.
        /// </summary>
        public List<string> Files { get; } = [];
    }

    /// <summary>
    /// 自定义写入类
    /// </summary>
    internal class LanguageWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly Utf8JsonWriter _writer;
        public LanguageWriter()
        {
            _stream = new();
            _writer = new(_stream, options: UtfJsonWriterExtensions.CreateDefaultJsonWriterOptions());
            // The root object is opened here; callers write through Writer and set LastSectionName
            // while a nested object is still open.
            _writer.WriteStartObject();
        }

        public Utf8JsonWriter Writer => _writer;

        public string? LastSectionName { get; set; }

        public async Task<Stream> SaveAsync()
        {
            // A set LastSectionName means one nested object is open and must be closed before the
            // root.
            if (!string.IsNullOrEmpty(LastSectionName))
            {
                _writer!.WriteEndObject();
            }
            _writer.WriteEndObject();

            await _writer.FlushAsync();

            // Rewinding lets callers and the file overload read the JSON from the start.
            _stream.Position = 0;
            return _stream;
        }

        public async Task SaveAsync(string fileName)
        {
            await SaveAsync();

            await using var fileWriter = File.CreateText(fileName);
            // Bytes go straight to the underlying file stream, then the text writer appends a
            // trailing newline after the JSON.
            await _stream.CopyToAsync(fileWriter.BaseStream);
            await fileWriter.WriteLineAsync();
            fileWriter.Close();
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                _writer.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
