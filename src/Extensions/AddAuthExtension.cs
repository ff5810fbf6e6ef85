/*
 * Registers JWT bearer authentication on an existing authentication builder, checking each token's
 * issuer, audience, lifetime and signing key against values read from the Jwt configuration keys,
 * and returns the same builder so calls can be chained.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Landeza.Server.Common.Services;
using System.Text;

namespace Landeza.Server.Common.Extensions;

public static class AddAuthExtension
{
    public static AuthenticationBuilder AddAuth(this AuthenticationBuilder builder, IConfiguration configuration)
    {
        builder.AddJwtBearer(options =>
        {
            options.RequireHttpsMetadata = false;
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = configuration["Jwt:Issuer"],
                ValidAudience = configuration["Jwt:Audience"],
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]!))
            };
            options.Events = new JwtEvents();
            // Validate runs inside the delegate, so the assembled options are checked each time
            // they are built for this scheme.
            options.Validate();
        });

        return builder;
    }
}
