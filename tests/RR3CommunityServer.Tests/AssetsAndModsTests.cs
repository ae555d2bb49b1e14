/*
 * Checks the asset and mod endpoints against real files under the fixture's folders. It covers the
 * data-folder manifest, downloads and file info, and the asset tool's extract, pack, batch-extract
 * and list actions. It also covers mod uploads with their type checks and filters, mod packs, and
 * the .pak content route. Each test writes into freshly named folders so other tests' files don't
 * change its results. Paths that leave the served folders are expected to fail with 404 or 400.
 */
using System.Net.Http.Headers;

namespace RR3CommunityServer.Tests;

[Collection("server")]
public class AssetsAndModsTests(ServerFixture server)
{
    /// <summary>
    /// Creates a uniquely named folder under the data folder with one .bnk and one .xap. The text
    /// contents give known lengths, for example 8 bytes for "car bank".
    /// </summary>
    private string NewDataFolder()
    {
        var name = $"set{Guid.NewGuid():N}";
        Directory.CreateDirectory(Path.Combine(server.DataFolder, name));
        File.WriteAllText(Path.Combine(server.DataFolder, name, "engine_sound.bnk"), "engine bank");
        File.WriteAllText(Path.Combine(server.DataFolder, name, "car_body.xap"), "car bank");
        return name;
    }

    [Fact]
    public async Task AssetManifestDownloadAndInfoStayInTheDataFolder()
    {
        var folder = NewDataFolder();
        // This file sits in the root, beside the data folder, and no asset route may serve it.
        File.WriteAllText(Path.Combine(server.Root, "outside.bnk"), "secret");
        var client = server.Game();

        var cars = (await JsonAsync(await client.GetAsync("/content/api/manifest?category=cars"))).GetProperty("data");
        Assert.Contains(cars.EnumerateArray(), a => a.GetProperty("path").GetString() == $"/{folder}/car_body.xap");
        // A category filter must return only entries of that category.
        Assert.DoesNotContain(cars.EnumerateArray(), a => a.GetProperty("category").GetString() != "cars");

        // The file is fetched by its name without the extension, and its bytes come back
        // unchanged.
        Assert.Equal("engine bank", await client.GetStringAsync($"/content/api/{folder}/engine_sound"));
        // An encoded ../ must not reach the file in the root, and 404 is expected.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/content/api/..%2Foutside.bnk")).StatusCode);
        var info = (await JsonAsync(await client.GetAsync($"/content/api/info/{folder}/car_body.xap"))).GetProperty("data");
        Assert.Equal(8, info.GetProperty("size").GetInt32());
        Assert.True((await JsonAsync(await client.GetAsync("/content/api/status"))).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task AssetToolExtractsPacksAndBatchExtracts()
    {
        var folder = NewDataFolder();
        var client = server.Game();
        var minute = TimeSpan.FromMinutes(1);
        const string api = "/api/AssetManagement";
        var talkative = Path.Combine(server.Root, "talkative-tool");
        // The wrapper script writes 99,999 bytes to stdout and 99,999 to stderr, then runs the
        // real tool with the same arguments. Every tool request below therefore also produces
        // large output on both streams. WaitAsync(minute) turns a stalled request into a failure.
        File.WriteAllText(talkative, $"#!/bin/sh\nyes | head -c 99999; yes | head -c 99999 >&2\nexec '{Config.AssetUtilPath}' \"$@\"\n");
        File.SetUnixFileMode(talkative, File.GetUnixFileMode(Config.AssetUtilPath));
        // Config.AssetUtilPath is shared and is not restored, so later tool calls on this server
        // also go through the wrapper.
        Config.AssetUtilPath = talkative;

        var extract = await client.PostAsJsonAsync($"{api}/extract", new { fileName = $"{folder}/engine_sound.bnk", outputPath = $"{folder}/engine.wav" }).WaitAsync(minute);
        Assert.True((await JsonAsync(extract)).GetProperty("success").GetBoolean());
        Assert.Equal("engine bank", File.ReadAllText(Path.Combine(server.ExtractedFolder, folder, "engine.wav")));

        var pack = await client.PostAsJsonAsync($"{api}/pack", new { fileName = folder, outputPath = $"{folder}.bnk" }).WaitAsync(minute);
        Assert.True((await JsonAsync(pack)).GetProperty("success").GetBoolean());
        Assert.Equal("engine bank", File.ReadAllText(Path.Combine(server.PackedFolder, $"{folder}.bnk")));

        var batch = (await JsonAsync(await client.PostAsJsonAsync($"{api}/batch-extract", new { inputDirectory = folder, outputDirectory = $"batch-{folder}" }).WaitAsync(minute))).GetProperty("data");
        // Of the folder's two files, only the .bnk counts as a successful extraction, and it is
        // written as engine_sound.wav.
        Assert.Equal(1, batch.GetProperty("successful").GetInt32());
        Assert.True(File.Exists(Path.Combine(server.ExtractedFolder, $"batch-{folder}", "engine_sound.wav")));

        var list = (await JsonAsync(await client.GetAsync($"{api}/list?directory={folder}"))).GetProperty("data");
        Assert.Equal(2, list.GetProperty("count").GetInt32());
        // A directory that climbs out of the tool's folders is refused with 400, and so is a file
        // name that does.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{api}/list?directory=../..")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{api}/extract", new { fileName = "../x.bnk", outputPath = "x.wav" })).StatusCode);
    }

    /// <summary>
    /// Builds a multipart form with one 3-byte octet-stream part per field and file name. The file
    /// name's extension decides acceptance in the uploads below.
    /// </summary>
    private static MultipartFormDataContent Form(params (string Field, string FileName)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (field, fileName) in files)
        {
            var content = new ByteArrayContent([1, 2, 3]);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, field, fileName);
        }
        return form;
    }

    [Fact]
    public async Task UploadedModsAreListedFilteredAndDeleted()
    {
        var client = server.Game();
        var author = $"author{Guid.NewGuid():N}";
        var car = Form(("Model3D", "zoom.glb"), ("Thumbnail", "zoom.png"));
        car.Add(new StringContent(author), "AuthorName");
        var carId = (await JsonAsync(await client.PostAsync("/modding/api/cars/upload", car))).GetProperty("carId").GetString();
        // A .obj model is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/modding/api/cars/upload", Form(("Model3D", "zoom.obj"), ("Thumbnail", "zoom.png")))).StatusCode);

        var track = Form(("TrackData", "loop.json"));
        track.Add(new StringContent(author), "AuthorName");
        var trackId = (await JsonAsync(await client.PostAsync("/modding/api/tracks/upload", track))).GetProperty("trackId").GetString();
        // Likewise, a track must be a .json file.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/modding/api/tracks/upload", Form(("TrackData", "loop.txt")))).StatusCode);

        // The author filter ignores case, and exactly this test's car and track match it.
        var mine = (await JsonAsync(await client.GetAsync($"/modding/api/content?author={author.ToUpperInvariant()}"))).GetProperty("content");
        Assert.Equal(2, mine.GetArrayLength());
        var tracks = (await JsonAsync(await client.GetAsync("/modding/api/content?type=tracks"))).GetProperty("content");
        // No track entry carries a carName, so the type filter leaves cars out.
        Assert.DoesNotContain(tracks.EnumerateArray(), c => c.TryGetProperty("carName", out _));
        var cars = (await JsonAsync(await client.GetAsync("/modding/api/cars"))).GetProperty("cars");
        // The stored model takes the returned car id plus .glb as its name.
        Assert.Contains(cars.EnumerateArray(), c => c.GetProperty("modelPath").GetString() == $"{carId}.glb");

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/modding/api/content/{trackId}")).StatusCode);
        // A second delete of the same id is 404, and one item by this author remains.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/modding/api/content/{trackId}")).StatusCode);
        Assert.Single((await JsonAsync(await client.GetAsync($"/modding/api/content?author={author}"))).GetProperty("content").EnumerateArray());
    }

    [Fact]
    public async Task ModPackNeedsACarAndIsListed()
    {
        var client = server.Game();
        var name = $"pack {Guid.NewGuid():N}";
        // A pack with no car ids is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/modding/api/modpack/create", new { packName = name, carIds = Array.Empty<string>() })).StatusCode);
        foreach (var packName in new[] { name, $"{name} too" })
        {
            (await client.PostAsJsonAsync("/modding/api/modpack/create", new { packName, carIds = new[] { "zoom" } })).EnsureSuccessStatusCode();
        }

        var packs = (await JsonAsync(await client.GetAsync("/modding/api/modpacks"))).GetProperty("modPacks");
        // Both pack names start with name, so counting by that prefix picks out only this test's
        // two packs.
        Assert.Equal(2, packs.EnumerateArray().Count(p => p.GetProperty("packName").GetString()!.StartsWith(name)));
    }

    [Fact]
    public async Task ContentRouteServesPakFilesUnderAssets()
    {
        var client = server.Game();
        Assert.Equal("healthy", (await JsonAsync(await client.GetAsync("/synergy/content/health"))).GetProperty("status").GetString());
        var id = $"car{Guid.NewGuid():N}";
        // The .pak is written straight into the Assets/cars folder that the content route reads.
        File.WriteAllText(Path.Combine(server.Root, "Assets", "cars", $"{id}.pak"), "pak bytes");

        var manifest = (await JsonAsync(await client.GetAsync("/synergy/content/manifest"))).GetProperty("assets");
        Assert.Contains(manifest.EnumerateArray(), a => a.GetProperty("id").GetString() == id);
        // Downloads are addressed by category and id, without the .pak extension.
        Assert.Equal("pak bytes", await client.GetStringAsync($"/synergy/content/download/cars/{id}"));
        var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, $"/synergy/content/download/cars/{id}"));
        // A HEAD request reports the length without a body: 9 bytes for "pak bytes".
        Assert.Equal(9, head.Content.Headers.ContentLength);
        // An encoded ../../ in the id must not escape the category folder.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/synergy/content/download/cars/..%2F..%2F{id}")).StatusCode);

        var info = await JsonAsync(await client.GetAsync($"/synergy/content/info/cars/{id}"));
        Assert.Equal($"/synergy/content/download/cars/{id}", info.GetProperty("downloadUrl").GetString());
        var list = await JsonAsync(await client.GetAsync("/synergy/content/list/cars"));
        Assert.Contains(list.GetProperty("assets").EnumerateArray(), a => a.GetProperty("id").GetString() == id);
    }
}
