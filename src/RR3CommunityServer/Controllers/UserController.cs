/*
 * Gives the Android client an identity based on its device. getDeviceID maps a device id to a
 * Users row and inserts one the first time the device is seen. validateDeviceID reports whether
 * such a row exists, and getAnonUid derives an anonymous id from the request. Device lookups go
 * through App.Database with the device id as their only parameter. Failures are logged and
 * answered with a 400 error SynergyResponse.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using RR3CommunityServer.Models;

namespace RR3CommunityServer.Controllers;

[ApiController]
[Route("user/api/android")]
public class UserController : ControllerBase
{
    /// <summary>
    /// Looks the device up in Users. When the result is zero or less, inserts a user whose Username
    /// is Player_, the UTC month and day as MMdd, an underscore, and at most the first eight
    /// characters of the device id. For example, a1b2c3d4e5f6 gives Player_&lt;MMdd&gt;_a1b2c3d4.
    /// The new id is then read back by DeviceId.
    /// </summary>
    [HttpGet("getDeviceID")]
    public async Task<ActionResult<SynergyResponse<DeviceIdResponse>>> GetDeviceId(
        [FromQuery] string deviceId,
        [FromQuery] string hardwareId = "")
    {
        try
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return BadRequest(SynergyResponse<DeviceIdResponse>.Error("Device ID is required"));
            }

            // Check if device already exists in our database
            int userId = await App.Database.ExecuteUserDataScalarAsync<int>(
                "SELECT Id FROM Users WHERE DeviceId = @p0",
                deviceId);

            // If user doesn't exist, create new user with device ID
            if (userId <= 0)
            {
                // Create new user
                await App.Database.ExecuteUserDataNonQueryAsync(
                    "INSERT INTO Users (DeviceId, Username) VALUES (@p0, @p1)",
                    deviceId,
                    $"Player_{DateTime.UtcNow:MMdd}_{deviceId.Substring(0, Math.Min(8, deviceId.Length))}"
                );

                // Get the new user's ID
                userId = await App.Database.ExecuteUserDataScalarAsync<int>("SELECT Id FROM Users WHERE DeviceId = @p0", deviceId);
            }

            return Ok(new SynergyResponse<DeviceIdResponse>(new DeviceIdResponse
            {
                deviceId = deviceId,
                userId = userId
            }));
        }
        catch (Exception ex)
        {
            Log.Error("GetDeviceId failed", ex);
            return BadRequest(SynergyResponse<DeviceIdResponse>.Error("Internal server error"));
        }
    }

    [HttpGet("validateDeviceID")]
    public async Task<ActionResult<SynergyResponse<object>>> ValidateDeviceId([FromQuery] string deviceId)
    {
        try
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return BadRequest(SynergyResponse<object>.Error("Device ID is required"));
            }

            // Check if device exists in our database
            int userId = await App.Database.ExecuteUserDataScalarAsync<int>(
                "SELECT Id FROM Users WHERE DeviceId = @p0",
                deviceId);

            // An unknown device still gets a 200 reply; only Success tells the cases apart, and it
            // is true when the lookup returned a positive id.
            return Ok(new SynergyResponse<object> { Success = userId > 0 });
        }
        catch (Exception ex)
        {
            Log.Error("ValidateDeviceId failed", ex);
            return BadRequest(SynergyResponse<object>.Error("Internal server error"));
        }
    }

    [HttpGet("getAnonUid")]
    public async Task<ActionResult<SynergyResponse<AnonUidResponse>>> GetAnonUid()
    {
        try
        {
            // Generate anonymous UID based on request info
            string anonUid = "";

            try
            {
                // Reading a missing header from Headers gives an empty string rather than null, so
                // DefaultAndroid is used only when Request itself is null.
                var userAgent = Request?.Headers["User-Agent"].ToString() ?? "DefaultAndroid";
                var remoteIp = HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? "127.0.0.1";

                // Each input is hashed with MD5, and the first four bytes are read as a uint in
                // the machine's byte order. The two values are combined with XOR, so the same
                // User-Agent and IP always give the same decimal string.
                uint hash1 = BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes(userAgent)), 0);
                uint hash2 = BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes(remoteIp)), 0);
                anonUid = (hash1 ^ hash2).ToString();
            }
            catch
            {
                // If hashing throws, the id becomes a random 64-bit value instead, which differs
                // on every call.
                anonUid = new Random().NextInt64().ToString();
            }

            return Ok(new SynergyResponse<AnonUidResponse>(new AnonUidResponse
            {
                anonUid = anonUid,
                playerEmail = "" // No email for anonymous user
            }));
        }
        catch (Exception ex)
        {
            Log.Error("GetAnonUid failed", ex);
            return BadRequest(SynergyResponse<AnonUidResponse>.Error("Internal server error"));
        }
    }
}
