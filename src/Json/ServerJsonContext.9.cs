using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Landeza.Server.Common.Data;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Landeza.Server.Common.Json
{
    /// <summary>
    /// AOT-ready source-generated common classes
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(ProblemDetails))]
    [JsonSerializable(typeof(ValidationProblemDetails))]
    [JsonSerializable(typeof(HttpValidationProblemDetails))]
    #region Data
    [JsonSerializable(typeof(AllData))]
    #endregion
    #region Plurals
    [JsonSerializable(typeof(List<User>))]
    [JsonSerializable(typeof(List<collanonquick>))]
    [JsonSerializable(typeof(IEnumerable<LanguagesRow>))]
    #endregion
    public partial class ServerJsonContext : JsonSerializerContext;
}
