/*
 * Serves game assets from Config.DataFolder under the content/api route. It offers a manifest of
 * every .bnk and .xap file with MD5, sizes and a guessed category, raw file downloads, per-file
 * metadata and a fixed status block. Download and info both pass the requested path through
 * SanitizePath and then require the resolved file to sit beneath the data folder, answering 404
 * otherwise. The manifest and info endpoints share GetAssetCategory and ComputeFileMd5, and any
 * exception becomes a 500 with its message.
 */
using Microsoft.AspNetCore.Mvc;
using RR3CommunityServer.Models;
using System.Text.Json;

namespace RR3CommunityServer.Controllers
{
    [ApiController]
    [Route("content/api")]
    public class AssetsController : ControllerBase
    {
        /// <summary>
        /// Get asset manifest - all available game assets
        /// </summary>
        [HttpGet("manifest")]
        public async Task<ActionResult<SynergyResponse<List<AssetManifestEntry>>>> GetManifest([FromQuery] string? category = null)
        {
            try
            {
                // Collect actual assets from game data directory
                var assets = new List<AssetManifestEntry>();
                var dataPath = Config.DataFolder;

                // A missing data folder is not an error; the manifest is then empty with Success
                // true.
                if (Directory.Exists(dataPath))
                {
                    // Searches all subfolders and hashes every matching file on each request. An
                    // unknown category yields an empty list, not an error.
                    assets = Directory.GetFiles(dataPath, "*.bnk", SearchOption.AllDirectories)
                        .Concat(Directory.GetFiles(dataPath, "*.xap", SearchOption.AllDirectories))
                        .Where(f => category == null || GetAssetCategory(f) == category)
                        .Select(f => new AssetManifestEntry
                        {
                            Path = GetRelativeAssetPath(f, dataPath),
                            Md5 = ComputeFileMd5(f),
                            CompressedSize = new FileInfo(f).Length,
                            UncompressedSize = new FileInfo(f).Length * 12 / 10, // Estimate
                            Category = GetAssetCategory(f)
                        })
                        .Where(e => category == null || e.Category == category)
                        .ToList();
                }

                return Ok(new SynergyResponse<List<AssetManifestEntry>>
                {
                    Success = true,
                    Message = $"Assets manifest ({category ?? "all"})",
                    Data = assets
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Download asset from packed files
        /// </summary>
        [HttpGet("{**assetPath}")]
        public async Task<IActionResult> DownloadAsset(string assetPath)
        {
            // The catch-all route would also match manifest or status, but ASP.NET Core routing
            // prefers the literal templates, so only other paths reach this action.
            try
            {
                // Sanitize path to prevent directory traversal
                assetPath = SanitizePath(assetPath);

                // For actual assets, check in data directory
                var dataPath = Config.DataFolder;
                // SanitizePath adds a leading slash, which is trimmed here because Path.Combine
                // would otherwise treat the path as rooted and drop the data folder. For example,
                // a\..\b becomes /a//b and resolves to DataFolder/a/b.
                var filePath = Path.GetFullPath(Path.Combine(dataPath, assetPath.TrimStart('/')));
                // The resolved path must lie strictly beneath DataFolder plus a separator; an
                // empty request resolves to the folder itself and gets 404.
                if (!filePath.StartsWith(dataPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return NotFound(new { success = false, message = "Asset not found" });

                // A name given without an extension is retried with .bnk appended, so
                // sounds/engine serves sounds/engine.bnk.
                if (!System.IO.File.Exists(filePath))
                {
                    // Also check if requesting a specific .bnk file
                    if (System.IO.File.Exists(filePath + ".bnk"))
                        filePath += ".bnk";
                    else
                        return NotFound(new { success = false, message = "Asset not found" });
                }

                // The whole file is read into memory and returned as a generic binary download
                // under its own file name.
                var fileBytes = System.IO.File.ReadAllBytes(filePath);
                return File(fileBytes, "application/octet-stream", Path.GetFileName(filePath));
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Get asset metadata
        /// </summary>
        [HttpGet("info/{**assetPath}")]
        public async Task<ActionResult<SynergyResponse<object>>> GetAssetInfo(string assetPath)
        {
            try
            {
                // Applies the same sanitizing and containment checks as the download, but without
                // the .bnk fallback.
                assetPath = SanitizePath(assetPath);
                var dataPath = Config.DataFolder;
                var filePath = Path.GetFullPath(Path.Combine(dataPath, assetPath.TrimStart('/')));
                if (!filePath.StartsWith(dataPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return NotFound(new { success = false, message = "Asset not found" });

                if (!System.IO.File.Exists(filePath))
                    return NotFound(new { success = false, message = "Asset not found" });

                // Return metadata for Synergy Assets tool compatibility
                var fileInfo = new FileInfo(filePath);
                // path echoes the sanitized request path with its leading slash; compressed_size
                // is the file size, and uncompressed_size uses the same 12/10 estimate as the
                // manifest.
                var assetInfo = new
                {
                    path = assetPath,
                    filename = fileInfo.Name,
                    size = fileInfo.Length,
                    modified = fileInfo.LastWriteTime,
                    category = GetAssetCategory(filePath),
                    md5 = ComputeFileMd5(filePath),
                    compressed_size = fileInfo.Length,
                    uncompressed_size = fileInfo.Length * 12 / 10 // Estimate
                };

                return Ok(new SynergyResponse<object>
                {
                    Success = true,
                    Message = "Asset info",
                    Data = assetInfo
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Get content server status
        /// </summary>
        [HttpGet("status")]
        public async Task<ActionResult<SynergyResponse<object>>> GetStatus()
        {
            // Returns fixed values; maxFileSize is 524,288,000 bytes, and only timestamp changes
            // between calls.
            return Ok(new SynergyResponse<object>
            {
                Success = true,
                Message = "Asset Server Status",
                Data = new
                {
                    serverVersion = "1.0.0",
                    supportedFormats = new[] { "bnk", "xap", "wav", "xma" },
                    compression = new[] { "None", "BNK", "XAP" },
                    maxFileSize = 1024 * 1024 * 500, // 500MB
                    timestamp = DateTime.UtcNow
                }
            });
        }

        /// <summary>
        /// Removes every .. sequence outright, converts backslashes to forward slashes and prefixes
        /// a slash. Null or empty input gives an empty string, which callers resolve to the data
        /// folder itself.
        /// </summary>
        private string SanitizePath(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return "";

            // Remove any directory traversal attempts
            path = path.Replace("..", "").Replace("\\", "/");

            // Ensure it starts with /
            if (!path.StartsWith("/"))
                path = "/" + path;

            return path;
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the file contents. If the file cannot be
        /// opened or read it returns an empty string, so one unreadable file does not fail the
        /// manifest.
        /// </summary>
        private string ComputeFileMd5(string filePath)
        {
            try
            {
                using var md5 = System.Security.Cryptography.MD5.Create();
                using var stream = System.IO.File.OpenRead(filePath);
                var hash = md5.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. Any .bnk or .wav is sounds regardless of
        /// name, so car_engine.bnk is sounds while car_engine.xap is cars. track_car.xap is cars
        /// because the car test comes first. Substring tests look only at the lowercased file name,
        /// never at folders.
        /// </summary>
        private string GetAssetCategory(string filePath)
        {
            var fileName = Path.GetFileName(filePath).ToLowerInvariant();
            var extension = Path.GetExtension(filePath).ToLowerInvariant();

            // Categorize based on filename and extension
            if (fileName.Contains("sound") || extension == ".wav" || extension == ".bnk")
                return "sounds";
            if (fileName.Contains("car") || fileName.Contains("vehicle"))
                return "cars";
            if (fileName.Contains("track") || fileName.Contains("level") || fileName.Contains("circuit"))
                return "levels";
            if (fileName.Contains("particle"))
                return "particles";
            if (extension == ".tex" || extension == ".dds" || fileName.Contains("texture"))
                return "textures";
            if (fileName.Contains("misc"))
                return "misc";
            
            return "other";
        }

        private string GetRelativeAssetPath(string fullPath, string baseDataPath)
        {
            // Drops as many leading characters as baseDataPath has without comparing them, so
            // fullPath must start with that base, and the result keeps the separator that followed
            // it.
            var relative = fullPath.Substring(baseDataPath.Length);
            return relative.Replace("\\", "/");
        }
    }

    /// <summary>
    /// One manifest row as serialized to clients; sizes are in bytes.
    /// </summary>
    public class AssetManifestEntry
    {
        public string Path { get; set; } = string.Empty;
        public string Md5 { get; set; } = string.Empty;
        public long CompressedSize { get; set; }
        public long UncompressedSize { get; set; }
        public string Category { get; set; } = string.Empty;
    }
}
