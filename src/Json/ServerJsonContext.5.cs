using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Landeza.Server.Common.Data;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Json;

[JsonSerializable(typeof(ProblemDetails))]
[JsonSerializable(typeof(ValidationProblemDetails))]
[JsonSerializable(typeof(HttpValidationProblemDetails))]

[JsonSerializable(typeof(AllData))]

[JsonSerializable(typeof(List<User>))]
[JsonSerializable(typeof(List<collanonquick>))]
[JsonSerializable(typeof(IEnumerable<LanguagesRow>))]

[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
public partial class ServerJsonContext : JsonSerializerContext
{ }
