/*
 * Serves a user's notification inbox under synergy/notifications: listing, unread count, marking
 * read, sending and deleting. Each action reads the authenticated User and
 * ICommunityServerDatabase from HttpContext.Items, answering 401 or 500 when either is missing.
 * All actions except send also require the synergyId in the request to match the caller. Results
 * are wrapped in SynergyResponse, with plain true as the body for mark-read and delete.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using RR3CommunityServer.Models;
using RR3CommunityServer.Data;
using System.Collections.Generic;

namespace RR3CommunityServer.Controllers
{
    [ApiController]
    [Route("synergy/notifications")]
    public class NotificationsController : ControllerBase
    {
        [HttpGet]
        public async Task<IActionResult> GetNotifications(
            [FromQuery] string synergyId, 
            [FromQuery] bool unreadOnly = false,
            [FromQuery] int limit = 50)
        {
            var user = HttpContext.Items["SynergyUser"] as User;
            if (user == null || user.SynergyId != synergyId)
                return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

            var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
            if (db == null) return StatusCode(500);

            // unreadOnly and limit, defaulting to false and 50, pass straight to the database
            // without range checks.
            var notifications = await db.GetNotificationsAsync(synergyId, unreadOnly, limit);
            return Ok(new SynergyResponse<List<UserNotification>>(notifications));
        }

        [HttpGet("unread-count")]
        public async Task<IActionResult> GetUnreadCount([FromQuery] string synergyId)
        {
            var user = HttpContext.Items["SynergyUser"] as User;
            if (user == null || user.SynergyId != synergyId)
                return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

            var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
            if (db == null) return StatusCode(500);

            var count = await db.GetUnreadNotificationsCountAsync(synergyId);
            // The count is wrapped in an anonymous object, so the payload is an object with a
            // single count property rather than a bare number.
            return Ok(new SynergyResponse<object>(new { count }));
        }

        [HttpPost("mark-read")]
        public async Task<IActionResult> MarkRead([FromBody] MarkReadRequest request)
        {
            var user = HttpContext.Items["SynergyUser"] as User;
            if (user == null || user.SynergyId != request.SynergyId)
                return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

            var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
            if (db == null) return StatusCode(500);

            // NotificationId 0 acts as the all-notifications value, so a single notification whose
            // id is 0 cannot be targeted; both branches pass the caller's SynergyId.
            if (request.NotificationId == 0)
            {
                // Mark all as read
                await db.MarkAllNotificationsReadAsync(request.SynergyId);
            }
            else
            {
                await db.MarkNotificationReadAsync(request.SynergyId, request.NotificationId);
            }

            return Ok(new SynergyResponse<object>(true));
        }

        [HttpPost("send")]
        public async Task<IActionResult> SendNotification([FromBody] SendNotificationRequest request)
        {
            var user = HttpContext.Items["SynergyUser"] as User;
            if (user == null)
                return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

            var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
            if (db == null) return StatusCode(500);

            // SenderSynergyId comes from the authenticated user, not the request, so the client
            // cannot set the sender. Send needs no id match because the caller writes into someone
            // else's inbox.
            var notification = new UserNotification
            {
                SenderSynergyId = user.SynergyId,
                RecipientSynergyId = request.RecipientSynergyId,
                Title = request.Title,
                Body = request.Body,
                Type = request.Type
            };

            var saved = await db.SendNotificationAsync(notification);
            return Ok(new SynergyResponse<UserNotification>(saved));
        }

        [HttpDelete("{id:int}")]
        public async Task<IActionResult> DeleteNotification(int id, [FromQuery] string synergyId)
        {
            var user = HttpContext.Items["SynergyUser"] as User;
            if (user == null || user.SynergyId != synergyId)
                return Unauthorized(new SynergyErrorResponse("542", "AuthFail"));

            var db = HttpContext.Items["Database"] as ICommunityServerDatabase;
            if (db == null) return StatusCode(500);

            // Both synergyId and id go to the database, and the reply is 200 with true once the
            // call completes.
            await db.DeleteNotificationAsync(synergyId, id);
            return Ok(new SynergyResponse<object>(true));
        }
    }
}
