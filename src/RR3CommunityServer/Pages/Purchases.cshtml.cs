/*
 * Admin list of purchases, newest first and capped at 100 rows, optionally filtered by a
 * case-insensitive substring match on item type or Steam transaction id. A delete handler removes
 * one purchase and redirects back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using RR3CommunityServer.Data;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Pages;

[Authorize]
public class PurchasesModel : PageModel
{
    public List<Purchase> Purchases { get; set; } = [];
    public decimal TotalValue { get; set; }
    public string SearchQuery { get; set; } = "";

    public async Task OnGetAsync(string search)
    {
        SearchQuery = search ?? "";
        
        await using var db = new GameDbContext();
        var query = db.Purchases.AsQueryable();

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var searchLower = SearchQuery.ToLower();
            // Both sides are lowercased inside the query. A null transaction id is skipped, so
            // only the item type can match that row.
            query = query.Where(p => p.ItemType.ToLower().Contains(searchLower) ||
                                     (p.SteamTransactionId != null && p.SteamTransactionId.ToLower().Contains(searchLower)));
        }

        Purchases = await query
            .OrderByDescending(p => p.PurchaseTime)
            .Take(100)
            .ToListAsync();

        // TotalValue covers only the rows loaded above, not every purchase: rows of price 1.99 × 2
        // and 4.99 × 1 give 3.98 + 4.99 = 8.97.
        TotalValue = Purchases.Sum(p => p.Price * p.Quantity);
    }

    public async Task<IActionResult> OnPostDeleteAsync(int purchaseId)
    {
        await using var db = new GameDbContext();
        var purchase = await db.Purchases.FirstOrDefaultAsync(p => p.Id == purchaseId);
        
        if (purchase is not null)
        {
            db.Purchases.Remove(purchase);
            await db.SaveChangesAsync();
        }
        
        return RedirectToPage();
    }
}
