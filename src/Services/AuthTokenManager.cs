/*
 * Builds a signed JWT for a user and returns it with the user's id, email, policies, name and
 * settings in one JwtUser. GenerateToken reads the timeout, signing key, issuer and audience from
 * configuration. It computes a single expiry instant that feeds both the returned Expiration and
 * the token's own expiry, then signs with HMAC-SHA512.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Landeza.Server.Common.Models.User;
using Landeza.Shared.User;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace Landeza.Server.Common.Services
{
    public class AuthTokenManager
    {
        private readonly IConfiguration _configuration;

        public AuthTokenManager(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public JwtUser GenerateToken(User user, ViewUserSettings userSettings)
        {
            // Jwt:HoursTimeout must parse as an integer, so a missing or non-numeric value throws
            // here; for example 24 gives an expiry 24 hours after the current UTC time.
            var expirationDate= DateTime.UtcNow.AddHours(int.Parse(_configuration["Jwt:HoursTimeout"]));
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]));

            // Expiration is given in Unix milliseconds, while the expiry written inside the token
            // is in seconds.
            JwtUser userJwt = new()
            {
                UserId= user.ID,
                Email = user.Email,
                Policies = user.Policies,
                Username = user.UserName,
                Expiration = new DateTimeOffset(expirationDate).ToUnixTimeMilliseconds(),
                Settings= userSettings,
            };

            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.UserData,user.ID),
                new Claim(ClaimTypes.Name,user.UserName),
            };
            // Each flag claim holds the lowercase text "true" or "false", from the formatted bool;
            // the policy name must match exactly.
            claims.Add(new("isUser", ($"{user.Policies.Contains("isUser")}").ToLower()));
            claims.Add(new("isAdmin", ($"{user.Policies.Contains("isAdmin")}").ToLower()));

            var tokenDescriptor = new JwtSecurityToken(
                _configuration["Jwt:Issuer"],
                _configuration["Jwt:Audience"],
                claims,
                expires: expirationDate,
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha512));

            var tokenHandler = new JwtSecurityTokenHandler();
            // WriteToken serializes the descriptor into the compact token string that callers
            // receive.
            userJwt.Token = tokenHandler.WriteToken(tokenDescriptor);
            return userJwt;
        }
    }
}
