/*
 * Serves an HTTP API for user-made cars, tracks and mod packs, stored as plain files in folders
 * supplied by Config. The upload endpoints check file extensions and save each file under a unique
 * timestamped name through SaveFileAsync. They then write a sibling JSON metadata file named after
 * the main file's stem plus "_meta.json", and that stem is returned as the content id. Listing
 * reads back every *_meta.json as raw JSON, and deletion finds files by the same id through
 * BelongsToContent. Mod packs are separate pack_*.json files, and every endpoint turns an
 * unexpected exception into a 500 carrying its message.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace RR3CommunityServer.Controllers
{
    [ApiController]
    [Route("modding/api")]
    public class ModdingController : ControllerBase
    {
        /// <summary>
        /// The request size limit is in bytes and covers the whole multipart form, so it counts the
        /// model, the thumbnail and every optional file together.
        /// </summary>
        [HttpPost("cars/upload")]
        [RequestSizeLimit(100_000_000)] // 100MB limit for car files
        public async Task<IActionResult> UploadCustomCar([FromForm] CustomCarUpload upload)
        {
            try
            {
                // Validate file types
                if (upload.Model3D == null || upload.Thumbnail == null)
                    return BadRequest("Model3D and Thumbnail files are required");

                // Validate file extensions
                var model3DExt = Path.GetExtension(upload.Model3D.FileName).ToLowerInvariant();
                var thumbnailExt = Path.GetExtension(upload.Thumbnail.FileName).ToLowerInvariant();
                
                if (model3DExt != ".glb" && model3DExt != ".gltf")
                    return BadRequest("Model3D must be .glb or .gltf format");

                if (thumbnailExt != ".png" && thumbnailExt != ".jpg" && thumbnailExt != ".jpeg")
                    return BadRequest("Thumbnail must be .png, .jpg, or .jpeg format");

                // Save files
                var modelPath = await SaveFileAsync(upload.Model3D, "cars");
                var thumbnailPath = await SaveFileAsync(upload.Thumbnail, "cars");

                // Create metadata JSON
                var metadata = new
                {
                    carName = upload.CarName ?? Path.GetFileNameWithoutExtension(upload.Model3D.FileName),
                    manufacturer = upload.Manufacturer,
                    classType = upload.ClassType,
                    performanceRating = upload.PerformanceRating,
                    year = upload.Year,
                    cashPrice = upload.CashPrice,
                    goldPrice = upload.GoldPrice,
                    description = upload.Description,
                    author = upload.AuthorName,
                    version = upload.Version,
                    modelPath = Path.GetFileName(modelPath),
                    thumbnailPath = Path.GetFileName(thumbnailPath),
                    uploadedAt = DateTime.UtcNow,
                    customContent = true
                };

                // For a stored model "{stamp}_{8 hex}_Supra.glb", the metadata becomes "{stamp}_{8
                // hex}_Supra_meta.json" in the same folder. DeleteCustomContent relies on exactly
                // this naming.
                var metadataPath = Path.Combine(Config.CarsFolder, Path.GetFileNameWithoutExtension(modelPath) + "_meta.json");
                await System.IO.File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));

                return Ok(new 
                { 
                    success = true, 
                    message = "Custom car uploaded successfully", 
                    carId = Path.GetFileNameWithoutExtension(modelPath),
                    metadata = metadata
                });
            }
            catch (Exception ex)
            {
                // Any exception from saving or serializing ends up here. Files already written
                // before the failure stay on disk.
                return StatusCode(500, $"Upload failed: {ex.Message}");
            }
        }

        [HttpPost("tracks/upload")]
        [RequestSizeLimit(200_000_000)] // 200MB limit for track files
        public async Task<IActionResult> UploadCustomTrack([FromForm] CustomTrackUpload upload)
        {
            try
            {
                // Validate required files
                if (upload.TrackData == null)
                    return BadRequest("TrackData file is required");

                // Validate file extension
                var trackDataExt = Path.GetExtension(upload.TrackData.FileName).ToLowerInvariant();
                if (trackDataExt != ".json" && trackDataExt != ".trk")
                    return BadRequest("TrackData must be .json or .trk format");

                // Save files
                var trackDataPath = await SaveFileAsync(upload.TrackData, "tracks");
                // These stay null unless the matching optional file was sent. The metadata below
                // keeps that null instead of calling Path.GetFileName on it.
                string? thumbnailPath = null;
                string? sceneryPath = null;

                if (upload.Thumbnail != null)
                    thumbnailPath = await SaveFileAsync(upload.Thumbnail, "tracks");

                if (upload.Scenery != null)
                    sceneryPath = await SaveFileAsync(upload.Scenery, "tracks");

                // Create metadata JSON
                var metadata = new
                {
                    trackName = upload.TrackName ?? Path.GetFileNameWithoutExtension(upload.TrackData.FileName),
                    country = upload.Country,
                    description = upload.Description,
                    author = upload.AuthorName,
                    version = upload.Version,
                    lengthKm = upload.LengthKm,
                    corners = upload.Corners,
                    trackDataPath = Path.GetFileName(trackDataPath),
                    thumbnailPath = thumbnailPath != null ? Path.GetFileName(thumbnailPath) : null,
                    sceneryPath = sceneryPath != null ? Path.GetFileName(sceneryPath) : null,
                    uploadedAt = DateTime.UtcNow,
                    customContent = true
                };

                // The track id and its metadata name come from the track data file's stored stem,
                // as with cars.
                var metadataPath = Path.Combine(Config.TracksFolder, Path.GetFileNameWithoutExtension(trackDataPath) + "_meta.json");
                await System.IO.File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));

                return Ok(new 
                { 
                    success = true, 
                    message = "Custom track uploaded successfully", 
                    trackId = Path.GetFileNameWithoutExtension(trackDataPath),
                    metadata = metadata
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Upload failed: {ex.Message}");
            }
        }

        [HttpGet("content")]
        public async Task<IActionResult> GetCustomContent(
            [FromQuery] string? type = null,
            [FromQuery] string? author = null)
        {
            try
            {
                var content = new List<object>();

                // A null type returns both cars and tracks. The match ignores case, and any other
                // value leaves the list empty.
                if (type == null || type.ToLower() == "cars")
                {
                    var carContent = await GetCustomContentFromFolder(Config.CarsFolder, "car");
                    content.AddRange(carContent);
                }

                if (type == null || type.ToLower() == "tracks")
                {
                    var trackContent = await GetCustomContentFromFolder(Config.TracksFolder, "track");
                    content.AddRange(trackContent);
                }

                // Filter by author if specified
                if (!string.IsNullOrEmpty(author))
                {
                    // Each item is the JsonElement parsed from a metadata file. An item passes
                    // only when its "author" is a string containing the query in any case, so
                    // "sam" matches "Samurai". Items with no author or a null author are dropped.
                    content = content.Where(c => 
                        c is JsonElement element &&
                        element.ValueKind == JsonValueKind.Object &&
                        element.TryGetProperty("author", out var authorValue) &&
                        authorValue.ValueKind == JsonValueKind.String &&
                        authorValue.GetString()?.Contains(author, StringComparison.OrdinalIgnoreCase) == true
                    ).ToList();
                }

                return Ok(new { success = true, content = content });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Failed to get content: {ex.Message}");
            }
        }

        [HttpGet("cars")]
        public async Task<IActionResult> GetCustomCars()
        {
            try
            {
                // This returns every parsed metadata file in the cars folder as it is, with no
                // filtering.
                var cars = await GetCustomContentFromFolder(Config.CarsFolder, "car");
                return Ok(new { success = true, cars = cars });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Failed to get cars: {ex.Message}");
            }
        }

        [HttpDelete("content/{contentId}")]
        public async Task<IActionResult> DeleteCustomContent(string contentId)
        {
            try
            {
                // The id goes straight into a search pattern and a folder path, so wildcards,
                // separators, invalid file-name characters and "." or ".." are refused. The last
                // test requires the id to be a bare file name.
                if (string.IsNullOrWhiteSpace(contentId) ||
                    contentId.IndexOfAny(new[] { '*', '?', '/', '\\' }) >= 0 ||
                    contentId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    contentId == "." || contentId == ".." ||
                    contentId != Path.GetFileName(contentId))
                    return BadRequest("Invalid content id");

                var deleted = false;
                var filesDeleted = new List<string>();

                // Try to delete from cars folder
                var carFiles = Directory.GetFiles(Config.CarsFolder, $"{contentId}*", SearchOption.TopDirectoryOnly)
                    .Where(f => BelongsToContent(f, contentId));
                foreach (var file in carFiles)
                {
                    System.IO.File.Delete(file);
                    filesDeleted.Add(Path.GetFileName(file));
                    deleted = true;
                }

                // Try to delete from tracks folder
                var trackFiles = Directory.GetFiles(Config.TracksFolder, $"{contentId}*", SearchOption.TopDirectoryOnly)
                    .Where(f => BelongsToContent(f, contentId));
                foreach (var file in trackFiles)
                {
                    System.IO.File.Delete(file);
                    filesDeleted.Add(Path.GetFileName(file));
                    deleted = true;
                }

                // The same id is searched in both folders, and the request counts as found when
                // anything was deleted in either one.
                if (!deleted)
                    return NotFound("Content not found");

                return Ok(new { success = true, message = "Content deleted", filesDeleted = filesDeleted });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Delete failed: {ex.Message}");
            }
        }

        [HttpPost("modpack/create")]
        public async Task<IActionResult> CreateModPack([FromBody] ModPackRequest request)
        {
            try
            {
                // CarIds defaults to an empty list when omitted, and an explicit JSON null also
                // lands here. Either way the request is rejected.
                if (request.CarIds == null || request.CarIds.Count == 0)
                    return BadRequest("At least one car must be specified");

                // Car and track ids are stored exactly as given, without being checked against
                // uploaded content. Missing text fields get fixed defaults.
                var modPack = new
                {
                    packName = request.PackName ?? "Unnamed Mod Pack",
                    author = request.Author ?? "Unknown",
                    description = request.Description ?? "",
                    version = request.Version ?? "1.0",
                    cars = request.CarIds,
                    tracks = request.TrackIds ?? new List<string>(),
                    createdAt = DateTime.UtcNow,
                    type = "mod_pack"
                };

                // For example "pack_{stamp}_{8 hex}". The "pack_" prefix is what GetModPacks
                // searches for, and the GUID part keeps ids unique within the same second.
                var packId = $"pack_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}";
                var metadataPath = Path.Combine(Config.ContentFolder, $"{packId}.json");
                await System.IO.File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(modPack, new JsonSerializerOptions { WriteIndented = true }));

                return Ok(new { success = true, packId = packId, message = "Mod pack created successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Failed to create mod pack: {ex.Message}");
            }
        }

        [HttpGet("modpacks")]
        public async Task<IActionResult> GetModPacks()
        {
            try
            {
                var modPacks = new List<object>();
                // This lists only the top level of the content folder, matching the ids
                // CreateModPack writes.
                var contentFiles = Directory.GetFiles(Config.ContentFolder, "pack_*.json");

                foreach (var file in contentFiles)
                {
                    var json = await System.IO.File.ReadAllTextAsync(file);
                    // This has no per-file catch, unlike GetCustomContentFromFolder. One malformed
                    // pack file fails the whole listing with a 500.
                    var packData = JsonSerializer.Deserialize<JsonElement>(json);
                    modPacks.Add(packData);
                }

                return Ok(new { success = true, modPacks = modPacks });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Failed to get mod packs: {ex.Message}");
            }
        }

        /// <summary>
        /// A file belongs to an id when its name without extension equals the id, or when the name
        /// is the id plus "_meta.json". Both tests ignore case. For id "X_Supra", "X_Supra.glb" and
        /// "X_Supra_meta.json" match, but "X_Supra2.glb" does not.
        /// </summary>
        private static bool BelongsToContent(string file, string contentId)
        {
            var name = Path.GetFileName(file);
            return string.Equals(Path.GetFileNameWithoutExtension(name), contentId, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, contentId + "_meta.json", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<string> SaveFileAsync(IFormFile file, string folder)
        {
            // Any folder value other than "cars" resolves to the tracks folder.
            var basePath = folder == "cars" ? Config.CarsFolder : Config.TracksFolder;
            // Path.GetFileName strips any directory part the client put in the uploaded name. The
            // prefix is the UTC time to the second plus the first 8 hex digits of a new GUID, so
            // two uploads of the same name get different files.
            var filename = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}_{Path.GetFileName(file.FileName)}";
            var fullPath = Path.Combine(basePath, filename);

            // FileMode.Create overwrites an existing file. The stream is disposed when the method
            // returns, so the whole upload is on disk before the path goes back to the caller.
            using var stream = new FileStream(fullPath, FileMode.Create);
            await file.CopyToAsync(stream);

            return fullPath;
        }

        /// <summary>
        /// This reads every *_meta.json at the top of the folder and parses it into a JsonElement,
        /// so the output keeps whatever fields the file holds.
        /// </summary>
        private async Task<List<object>> GetCustomContentFromFolder(string folderPath, string contentType)
        {
            var content = new List<object>();
            var metaFiles = Directory.GetFiles(folderPath, "*_meta.json");

            foreach (var metaFile in metaFiles)
            {
                // A file that cannot be read or parsed is skipped, so one bad metadata file does
                // not fail the whole listing.
                try
                {
                    var json = await System.IO.File.ReadAllTextAsync(metaFile);
                    var metadata = JsonSerializer.Deserialize<JsonElement>(json);
                    content.Add(metadata);
                }
                catch
                {
                    // Skip invalid metadata files
                }
            }

            return content;
        }
    }

    /// <summary>
    /// Form-bound car upload. Model3D and Thumbnail are non-nullable only for the compiler, and the
    /// controller still checks them for null. PerformanceRating defaults to 1000 and Version to
    /// "1.0" when those fields are omitted.
    /// </summary>
    public class CustomCarUpload
    {
        public IFormFile Model3D { get; set; } = null!;
        public IFormFile Thumbnail { get; set; } = null!;
        public IFormFile? Textures { get; set; }
        public IFormFile? EngineAudio { get; set; }
        public string? CarName { get; set; }
        public string? Manufacturer { get; set; }
        public string? ClassType { get; set; }
        public int PerformanceRating { get; set; } = 1000;
        public int? Year { get; set; }
        public int? CashPrice { get; set; }
        public int? GoldPrice { get; set; }
        public string? Description { get; set; }
        public string? AuthorName { get; set; }
        public string? Version { get; set; } = "1.0";
    }

    /// <summary>
    /// Form-bound track upload. Only TrackData is required by the controller, and Version defaults
    /// to "1.0" when omitted.
    /// </summary>
    public class CustomTrackUpload
    {
        public IFormFile TrackData { get; set; } = null!;
        public IFormFile? Thumbnail { get; set; }
        public IFormFile? Scenery { get; set; }
        public string? TrackName { get; set; }
        public string? Country { get; set; }
        public string? Description { get; set; }
        public string? AuthorName { get; set; }
        public string? Version { get; set; } = "1.0";
        public double? LengthKm { get; set; }
        public int? Corners { get; set; }
    }

    /// <summary>
    /// JSON body for creating a mod pack. CarIds starts empty so an omitted list is rejected, and a
    /// null TrackIds is stored as an empty list.
    /// </summary>
    public class ModPackRequest
    {
        public string? PackName { get; set; }
        public string? Author { get; set; }
        public string? Description { get; set; }
        public string? Version { get; set; }
        public List<string> CarIds { get; set; } = new();
        public List<string>? TrackIds { get; set; }
    }
}
