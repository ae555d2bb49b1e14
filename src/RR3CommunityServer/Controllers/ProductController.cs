/*
 * Serves the store catalog under product/api/core: the item list, the shop categories and a
 * download path for one item. The actions read only the database from HttpContext.Items, not a
 * User. Each passes two optional headers, SynergyID and ClientSignature, to the matching database
 * call, which builds the answer that is returned wrapped in SynergyResponse.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Models;
using RR3CommunityServer.Data;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("product/api/core")]
public class ProductController : ControllerBase
{
    // -------------------------------------------------------------------------
    // GET /product/api/core/getAvailableItems
    // Returns the full catalog item list for the authenticated user
    // -------------------------------------------------------------------------
    [HttpGet("getAvailableItems")]
    public async Task<ActionResult<SynergyResponse<List<CatalogItem>>>> GetAvailableItems()
    {
        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        string? synergyId = null;
        string? clientSignature = null;

        // A missing header leaves the value null. A present header has surrounding double quotes
        // trimmed, so a value sent as "abc" in quotes reaches the database as abc; quotes inside
        // the value are kept.
        if (Request.Headers.TryGetValue("SynergyID", out var sid))
            synergyId = sid.ToString().Trim('"');

        if (Request.Headers.TryGetValue("ClientSignature", out var csig))
            clientSignature = csig.ToString().Trim('"');

        var items = await db.GetCatalogItemsAsync(synergyId, clientSignature);
        return Ok(new SynergyResponse<List<CatalogItem>>(items));
    }

    // -------------------------------------------------------------------------
    // GET /product/api/core/getMTXGameCategories
    // Returns game categories with icon URLs for the Shop Grid UI
    // -------------------------------------------------------------------------
    [HttpGet("getMTXGameCategories")]
    public async Task<ActionResult<SynergyResponse<List<CatalogCategory>>>> GetCategories()
    {
        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        string? synergyId = null;
        string? clientSignature = null;

        // Same header handling as getAvailableItems: null when a header is absent, outer quotes
        // removed when present.
        if (Request.Headers.TryGetValue("SynergyID", out var sid))
            synergyId = sid.ToString().Trim('"');

        if (Request.Headers.TryGetValue("ClientSignature", out var csig))
            clientSignature = csig.ToString().Trim('"');

        var categories = await db.GetCatalogCategoriesAsync(synergyId, clientSignature);
        return Ok(new SynergyResponse<List<CatalogCategory>>( categories));
    }

    // -------------------------------------------------------------------------
    // POST /product/api/core/getDownloadItemUrl
    // Returns a CDN URL for the requested item download
    // -------------------------------------------------------------------------
    [HttpPost("getDownloadItemUrl")]
    public async Task<ActionResult<SynergyResponse<object>>> GetDownloadUrl([FromBody] Dictionary<string, string> request)
    {
        var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
        if (db == null) return StatusCode(500);

        string? itemName = null;
        // The body is a flat string map, and lookup uses the dictionary's default case-sensitive
        // comparison. A missing ItemName key leaves itemName null, which is still passed on to the
        // database.
        request.TryGetValue("ItemName", out itemName);

        string? synergyId = null;
        string? clientSignature = null;

        if (Request.Headers.TryGetValue("SynergyID", out var sid))
            synergyId = sid.ToString().Trim('"');

        if (Request.Headers.TryGetValue("ClientSignature", out var csig))
            clientSignature = csig.ToString().Trim('"');

        var cdnPath = await db.GetDownloadUrlAsync(itemName, synergyId, clientSignature);

        // The path is wrapped in an anonymous object so the payload carries a single CdnPath
        // field, holding whatever GetDownloadUrlAsync returned, null included.
        return Ok(new SynergyResponse<object>(new { CdnPath = cdnPath }));
    }
}
