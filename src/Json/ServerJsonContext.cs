using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Landeza.Server.Common.Data;
using Landeza.Server.Common.Json;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Landeza.Server.Common.Json
{
#pragma warning disable IL3050

    /// <summary>
    /// AOT-friendly System.Text.Json source-generated context
    /// </summary>
    [JsonSourceGenerationOptions(
        GenerationMode = JsonSourceGenerationMode.Metadata
    )]

    // ASP.NET / MVC types
    [JsonSerializable(typeof(ProblemDetails))]
    [JsonSerializable(typeof(ValidationProblemDetails))]
    [JsonSerializable(typeof(HttpValidationProblemDetails))]

    [JsonSerializable(typeof(AllData))]
    [JsonSerializable(typeof(List<User>))]
    [JsonSerializable(typeof(List<DbLog>))]
    [JsonSerializable(typeof(IEnumerable<LanguagesRow>))]


    public partial class ServerJsonContext : JsonSerializerContext
    {
    }
#pragma warning restore IL3050
}
