/*
 * Serves .pak asset files kept under an Assets folder beneath the content root, with one subfolder
 * per asset type. Each endpoint turns the requested type and id into a path through
 * GetPathUnderAssets, which gives null for any path landing outside Assets; a null or missing file
 * becomes an empty list, a 404 or a bare NotFound. Listings, the manifest, info and HEAD read
 * whole files to compute an MD5 hex checksum, and the JSON responses add a readable size from
 * FormatBytes. The only state is the fixed assets path, set in the constructor.
 */
using Microsoft.AspNetCore.Mvc;

namespace RR3CommunityServer.Controllers
{
    /// <summary>
    /// Controller for managing game assets (cars, tracks, textures, etc.)
    /// </summary>
    [ApiController]
    [Route("synergy/content")]
    public class ContentController : ControllerBase
    {
        private readonly IWebHostEnvironment _env;
        private readonly string _assetsPath;

        public ContentController(IWebHostEnvironment env)
        {
            _env = env;
            // Resolved against ContentRootPath rather than the process working directory, so every
            // endpoint and the health report use the same folder.
            _assetsPath = Path.Combine(_env.ContentRootPath, "Assets");

            // Ensure assets directory exists
            Directory.CreateDirectory(Path.Combine(_assetsPath, "cars"));
            // CreateDirectory also creates the missing Assets parent and does nothing when a
            // folder exists, so running this on every construction is harmless.
            Directory.CreateDirectory(Path.Combine(_assetsPath, "tracks"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "textures"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "audio"));
        }

        /// <summary>
        /// GET synergy/content/manifest
        /// Returns list of all available assets
        /// </summary>
        [HttpGet("manifest")]
        public IActionResult GetManifest()
        {
            var assets = GetAssetList();
            // The list holds anonymous objects, so size is read through dynamic; each value is a
            // FileInfo.Length long, keeping the sum in long.
            return Ok(new
            {
                version = "1.0.0",
                assetCount = assets.Count,
                totalSize = assets.Sum(a => (long)(a as dynamic).size),
                assets = assets
            });
        }

        /// <summary>
        /// GET synergy/content/download/{assetType}/{assetId}
        /// Download a specific asset
        /// </summary>
        [HttpGet("download/{assetType}/{assetId}")]
        public IActionResult DownloadAsset(string assetType, string assetId)
        {
            // The id always gets a .pak suffix, so cars/ferrari maps to Assets/cars/ferrari.pak;
            // an id such as ../../x resolves outside Assets, comes back null and is reported as
            // not found.
            var filePath = GetPathUnderAssets(assetType, $"{assetId}.pak");

            if (filePath == null || !System.IO.File.Exists(filePath))
            {
                return NotFound(new { error = $"Asset not found: {assetType}/{assetId}" });
            }

            // The whole file is loaded into memory before the response is written.
            var fileBytes = System.IO.File.ReadAllBytes(filePath);
            var fileName = $"{assetId}.pak";

            return File(fileBytes, "application/octet-stream", fileName);
        }

        /// <summary>
        /// GET synergy/content/info/{assetType}/{assetId}
        /// Get metadata for a specific asset
        /// </summary>
        [HttpGet("info/{assetType}/{assetId}")]
        public IActionResult GetAssetInfo(string assetType, string assetId)
        {
            var filePath = GetPathUnderAssets(assetType, $"{assetId}.pak");

            if (filePath == null || !System.IO.File.Exists(filePath))
            {
                return NotFound(new { error = $"Asset not found: {assetType}/{assetId}" });
            }

            var fileInfo = new FileInfo(filePath);

            // Size, date and checksum come from separate reads of the file, so the checksum costs
            // a full read on every call.
            return Ok(new
            {
                assetId = assetId,
                assetType = assetType,
                size = fileInfo.Length,
                formattedSize = FormatBytes(fileInfo.Length),
                checksum = CalculateMD5(filePath),
                version = "1.0.0",
                downloadUrl = $"/synergy/content/download/{assetType}/{assetId}",
                lastModified = fileInfo.LastWriteTimeUtc
            });
        }

        /// <summary>
        /// HEAD synergy/content/download/{assetType}/{assetId}
        /// Check if asset exists without downloading
        /// </summary>
        [HttpHead("download/{assetType}/{assetId}")]
        public IActionResult CheckAssetExists(string assetType, string assetId)
        {
            var filePath = GetPathUnderAssets(assetType, $"{assetId}.pak");

            if (filePath != null && System.IO.File.Exists(filePath))
            {
                var fileInfo = new FileInfo(filePath);
                // HEAD sends no body, so size and checksum travel only as headers.
                Response.Headers["Content-Length"] = fileInfo.Length.ToString();
                Response.Headers["X-Asset-Checksum"] = CalculateMD5(filePath);
                return Ok();
            }

            return NotFound();
        }

        /// <summary>
        /// GET synergy/content/list/{assetType}
        /// List all assets of a specific type
        /// </summary>
        [HttpGet("list/{assetType}")]
        public IActionResult GetAssetsByType(string assetType)
        {
            var typePath = GetPathUnderAssets(assetType);

            if (typePath == null || !Directory.Exists(typePath))
            {
                // An unknown type, or one resolving outside Assets, yields an empty list with
                // status 200 rather than a 404.
                return Ok(new { assetType = assetType, assets = new List<object>() });
            }

            var assets = new List<object>();
            // Only .pak files directly in the type folder are listed; subfolders are not searched.
            var files = Directory.GetFiles(typePath, "*.pak");

            foreach (var file in files)
            {
                var fileName = Path.GetFileNameWithoutExtension(file);
                var fileInfo = new FileInfo(file);

                assets.Add(new
                {
                    id = fileName,
                    type = assetType,
                    size = fileInfo.Length,
                    formattedSize = FormatBytes(fileInfo.Length),
                    downloadUrl = $"/synergy/content/download/{assetType}/{fileName}",
                    checksum = CalculateMD5(file)
                });
            }

            return Ok(new
            {
                assetType = assetType,
                count = assets.Count,
                totalSize = assets.Sum(a => (long)(a as dynamic).size),
                assets = assets
            });
        }

        /// <summary>
        /// GET synergy/content/health
        /// Health check for content server
        /// </summary>
        [HttpGet("health")]
        public IActionResult HealthCheck()
        {
            // Only these four types are reported, whereas the manifest takes every subfolder of
            // Assets as a type.
            var assetTypes = new[] { "cars", "tracks", "textures", "audio" };
            var stats = new Dictionary<string, object>();

            foreach (var type in assetTypes)
            {
                var typePath = Path.Combine(_assetsPath, type);
                if (Directory.Exists(typePath))
                {
                    var files = Directory.GetFiles(typePath, "*.pak");
                    var totalSize = files.Sum(f => new FileInfo(f).Length);
                    stats[type] = new
                    {
                        count = files.Length,
                        totalSize = totalSize,
                        formattedSize = FormatBytes(totalSize)
                    };
                }
                else
                {
                    // A missing folder is reported as zero files; totalSize is an int here but a
                    // long in the branch above.
                    stats[type] = new { count = 0, totalSize = 0, formattedSize = "0 B" };
                }
            }

            return Ok(new
            {
                status = "healthy",
                assetsPath = _assetsPath,
                statistics = stats
            });
        }

        private List<object> GetAssetList()
        {
            var assets = new List<object>();

            if (Directory.Exists(_assetsPath))
            {
                // Only immediate subfolders are scanned, each one's name becoming the type in the
                // entry and its download URL.
                var types = Directory.GetDirectories(_assetsPath);
                foreach (var type in types)
                {
                    var typeName = Path.GetFileName(type);
                    var files = Directory.GetFiles(type, "*.pak");

                    foreach (var file in files)
                    {
                        var fileName = Path.GetFileNameWithoutExtension(file);
                        var fileInfo = new FileInfo(file);

                        assets.Add(new
                        {
                            id = fileName,
                            type = typeName,
                            size = fileInfo.Length,
                            formattedSize = FormatBytes(fileInfo.Length),
                            downloadUrl = $"/synergy/content/download/{typeName}/{fileName}",
                            checksum = CalculateMD5(file)
                        });
                    }
                }
            }

            return assets;
        }

        private string? GetPathUnderAssets(params string[] parts)
        {
            // GetFullPath collapses . and .. segments, so the later prefix test compares real
            // locations.
            var basePath = Path.GetFullPath(_assetsPath);
            // The trailing separator stops a sibling folder such as Assets2 from passing as being
            // inside Assets.
            var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            // A rooted part makes Path.Combine drop the base, and .. segments climb out of it;
            // either way the result fails the prefix test. Example: parts ("..", "x.pak") resolve
            // to the content root's x.pak, which is not under the prefix, so null is returned.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, Path.Combine(parts)));
            // Ordinal comparison is case-sensitive; a part of "." resolves to Assets itself, which
            // lacks the trailing separator and so also gives null.
            return fullPath.StartsWith(prefix, StringComparison.Ordinal) ? fullPath : null;
        }

        private string CalculateMD5(string filePath)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            using (var stream = System.IO.File.OpenRead(filePath))
            {
                var hash = md5.ComputeHash(stream);
                // BitConverter yields dash-separated uppercase pairs; removing dashes and
                // lowercasing gives the 32-character hex form sent to clients.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is under 1024 or TB is reached; 1536 gives 1.5 KB,
            // 1048576 gives 1 MB and 500 stays 500 B.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            // The 0.## format keeps at most two decimals and drops trailing zeros, so 1.50 prints
            // as 1.5.
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
