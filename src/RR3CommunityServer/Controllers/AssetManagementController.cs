/*
 * Exposes HTTP endpoints that run the external xapklbnkutil.exe tool to unpack .bnk sound banks
 * into .wav files, repack extracted folders, batch-extract a whole directory and list .bnk and
 * .xap files. Every client-supplied path first goes through ResolveUnder, which pins it beneath
 * one of the configured Config folders: the data folder for inputs, and the extracted or packed
 * folder for outputs. ResolveUnder yields null when a path escapes its folder, and the endpoints
 * answer that with 400. The single-file endpoints then start the tool with an argument list, drain
 * its stdout and stderr while waiting, and report the exit code and output in a SynergyResponse.
 * Any thrown exception becomes a 500 that carries the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using RR3CommunityServer.Models;
using System.Diagnostics;

namespace RR3CommunityServer.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AssetManagementController : ControllerBase
    {
        /// <summary>
        /// Extract .bnk file using xapklbnkutil.exe
        /// Command: xapklbnkutil.exe -xb input.bnk output.wav
        /// </summary>
        [HttpPost("extract")]
        public async Task<IActionResult> ExtractAsset([FromBody] ExtractRequest request)
        {
            // A missing folder, an unreadable file or a failing process start throws into the
            // catch below, which returns 500 with the exception message instead of a
            // SynergyResponse.
            try
            {
                var utilPath = Config.AssetUtilPath;
                // FileName is taken relative to DataFolder and OutputPath relative to
                // ExtractedFolder; a rooted or ../ path that resolves outside its folder comes
                // back null.
                var inputPath = ResolveUnder(Config.DataFolder, request.FileName);
                var outputPath = ResolveUnder(Config.ExtractedFolder, request.OutputPath);

                if (inputPath == null || outputPath == null)
                    return BadRequest(new { success = false, message = "Invalid file name or output path" });

                // The tool is checked before the input, so a missing utility is reported first;
                // both cases answer 404 with the resolved path in the message.
                if (!System.IO.File.Exists(utilPath))
                    return NotFound(new { success = false, message = $"xapklbnkutil.exe not found: {utilPath}" });

                if (!System.IO.File.Exists(inputPath))
                    return NotFound(new { success = false, message = $"Input file not found: {inputPath}" });

                // Ensure output directory exists
                var outputDir = Path.GetDirectoryName(outputPath);
                // Creates any missing parent folders of the output file, because the tool is
                // handed only the file path.
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir!);

                // Extract using xapklbnkutil
                var processInfo = new ProcessStartInfo
                {
                    FileName = utilPath,
                    ArgumentList = { "-xb", inputPath, outputPath },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(utilPath)
                };

                // ArgumentList passes each path as its own argument, so paths with spaces need no
                // quoting, and the tool runs with its own folder as working directory.
                // Process.Start can return null when no new process is started, which is answered
                // with 500.
                using var process = Process.Start(processInfo);
                if (process == null)
                    return StatusCode(500, new { success = false, message = "Failed to start extraction process" });

                // Both pipes are read concurrently before waiting. If the tool filled one
                // redirected pipe while nothing read it, the tool would block and WaitForExitAsync
                // would never complete.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                // The reads finish once the process closes its ends of the pipes, so awaiting them
                // after exit yields the complete output.
                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                // HTTP 200 is returned whatever the exit code; Success and Message follow ExitCode
                // == 0, and the raw exit code, stdout and stderr are passed back for diagnosis.
                return Ok(new SynergyResponse<object>
                {
                    Success = process.ExitCode == 0,
                    Message = process.ExitCode == 0 ? $"Extracted: {request.FileName} to {request.OutputPath}" : "Extraction failed",
                    Data = new
                    {
                        exitCode = process.ExitCode,
                        stdout = stdout,
                        stderr = stderr
                    }
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Pack extracted files back into game format
        /// Command: xapklbnkutil.exe -c input_directory output_file
        /// </summary>
        [HttpPost("pack")]
        public async Task<IActionResult> PackAsset([FromBody] PackRequest request)
        {
            try
            {
                var utilPath = Config.AssetUtilPath;
                // Pack reads from ExtractedFolder and writes beneath PackedFolder, so a folder
                // produced by extraction can be fed back in. The input is not checked for
                // existence, so a missing one surfaces only through the tool's exit code and
                // stderr.
                var inputPath = ResolveUnder(Config.ExtractedFolder, request.FileName);
                var outputPath = ResolveUnder(Config.PackedFolder, request.OutputPath);

                if (inputPath == null || outputPath == null)
                    return BadRequest(new { success = false, message = "Invalid file name or output path" });

                if (!System.IO.File.Exists(utilPath))
                    return NotFound(new { success = false, message = $"xapklbnkutil.exe not found: {utilPath}" });

                // Ensure output directory exists
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir!);

                // Pack using xapklbnkutil
                var processInfo = new ProcessStartInfo
                {
                    FileName = utilPath,
                    ArgumentList = { "-c", inputPath, outputPath },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(utilPath)
                };

                // Follows the same start, concurrent drain and wait sequence as extraction, with
                // -c in place of -xb.
                using var process = Process.Start(processInfo);
                if (process == null)
                    return StatusCode(500, new { success = false, message = "Failed to start packing process" });

                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                var stdout = await stdoutTask;
                var stderr = await stderrTask;

                // Success again mirrors the exit code while the HTTP status stays 200.
                return Ok(new SynergyResponse<object>
                {
                    Success = process.ExitCode == 0,
                    Message = process.ExitCode == 0 ? $"Packed: {request.FileName}" : "Packing failed",
                    Data = new
                    {
                        exitCode = process.ExitCode,
                        stdout = stdout,
                        stderr = stderr
                    }
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Batch extract multiple files from a directory
        /// </summary>
        [HttpPost("batch-extract")]
        public async Task<IActionResult> BatchExtract([FromBody] BatchExtractRequest request)
        {
            try
            {
                var utilPath = Config.AssetUtilPath;
                // InputDirectory is resolved under DataFolder and OutputDirectory under
                // ExtractedFolder; only the output folder is created on demand.
                var inputDir = ResolveUnder(Config.DataFolder, request.InputDirectory);
                var outputDir = ResolveUnder(Config.ExtractedFolder, request.OutputDirectory);

                if (inputDir == null || outputDir == null)
                    return BadRequest(new { success = false, message = "Invalid input or output directory" });

                if (!Directory.Exists(inputDir))
                    return NotFound(new { success = false, message = $"Input directory not found: {inputDir}" });

                if (!Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                var results = new List<object>();
                // Only the top level of the input folder is scanned. Each bank is extracted to a
                // .wav of the same base name in the output folder, so engine.bnk becomes
                // engine.wav.
                var files = Directory.GetFiles(inputDir, "*.bnk");

                foreach (var file in files)
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    var outputPath = Path.Combine(outputDir, fileName + ".wav");

                    // Unlike the single-file endpoints, only stdout is redirected and read, and no
                    // working directory is set; the child's stderr stays attached to the server's
                    // own.
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = utilPath,
                        ArgumentList = { "-xb", file, outputPath },
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };

                    // Files are processed one after another, and each process is disposed at the
                    // end of its iteration. An exception while starting or reading any one file
                    // ends the whole batch with 500 and discards the results gathered so far.
                    using var process = Process.Start(processInfo);
                    await process!.StandardOutput.ReadToEndAsync();
                    await process.WaitForExitAsync();

                    results.Add(new
                    {
                        file = fileName,
                        success = process.ExitCode == 0
                    });
                }

                // Success is true once the loop completes, even if every file failed. successful
                // counts entries whose flag is true, reading it through dynamic because the list
                // holds anonymous objects typed as object. An empty folder yields total 0 and
                // successful 0.
                return Ok(new SynergyResponse<object>
                {
                    Success = true,
                    Message = $"Batch extraction completed: {results.Count} files",
                    Data = new
                    {
                        total = results.Count,
                        successful = results.Count(r => (bool)((dynamic)r).success!),
                        results = results
                    }
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// List available assets in a directory
        /// </summary>
        [HttpGet("list")]
        public IActionResult ListAssets([FromQuery] string? directory = null)
        {
            try
            {
                var dataDir = Config.DataFolder;
                // With no directory query, the data folder path itself is passed in. Path.Combine
                // returns a rooted second argument unchanged, so an absolute DataFolder scans the
                // base folder.
                var scanDir = ResolveUnder(dataDir, directory ?? dataDir);

                if (scanDir == null)
                    return BadRequest(new { success = false, message = "Invalid directory" });

                if (!Directory.Exists(scanDir))
                    return NotFound(new { success = false, message = $"Directory not found: {scanDir}" });

                // Collects top-level .bnk files, then .xap files, and sorts them all by file name.
                // Each entry reports the full path, the size in bytes and the local last-write
                // time.
                var files = Directory.GetFiles(scanDir, "*.bnk")
                    .Concat(Directory.GetFiles(scanDir, "*.xap"))
                    .Select(f => new
                    {
                        name = Path.GetFileName(f),
                        path = f,
                        size = new FileInfo(f).Length,
                        modified = new FileInfo(f).LastWriteTime
                    })
                    .OrderBy(f => f.name)
                    .ToList();

                return Ok(new SynergyResponse<object>
                {
                    Success = true,
                    Message = $"Found {files.Count} asset files",
                    Data = new
                    {
                        directory = scanDir,
                        count = files.Count,
                        files = files
                    }
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Returns the normalized full path only when it is the base itself or lies inside it,
        /// compared case-insensitively, and null otherwise. Trimming trailing separators keeps the
        /// prefix test correct when the configured folder ends with one. With base /srv/data,
        /// bank/a.bnk gives /srv/data/bank/a.bnk, while ../etc normalizes to /srv/etc and yields
        /// null. The rooted /srv/dataX/a replaces the base in Path.Combine and fails because it
        /// lacks the /srv/data/ prefix.
        /// </summary>
        private static string? ResolveUnder(string baseDir, string path)
        {
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, path));
            if (fullPath.Equals(basePath, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return fullPath;
            return null;
        }
    }

    /// <summary>
    /// JSON request bodies; the path fields are relative to the folders each endpoint resolves them
    /// under.
    /// </summary>
    public record ExtractRequest(string FileName, string OutputPath);
    public record PackRequest(string FileName, string OutputPath);
    public record BatchExtractRequest(string InputDirectory, string OutputDirectory);
}
