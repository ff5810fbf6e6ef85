using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Json;

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(ProblemDetails))]
[JsonSerializable(typeof(ValidationProblemDetails))]

[JsonSerializable(typeof(HttpValidationProblemDetails))]

[JsonSerializable(typeof(AllData))]
[JsonSerializable(typeof(List<User>))]

[JsonSerializable(typeof(List<collanonquick>))]

[JsonSerializable(typeof(IEnumerable<Landeza.Server.Common.Data.LanguagesRow>))]

public partial class ServerJsonContext : JsonSerializerContext;
