namespace Landeza.Server.Common.Json
{
    /// <summary>
    /// Json context
    /// </summary>
    [System.Text.Json.Serialization.JsonSourceGenerationOptions(
        GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata
        )]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ValidationProblemDetails))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Microsoft.AspNetCore.Http.HttpValidationProblemDetails))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(Landeza.Server.Common.Models.Data.AllData))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Landeza.Server.Common.Models.User.User>))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.List<Landeza.Server.Common.Models.Data.collanonquick>))]
    [System.Text.Json.Serialization.JsonSerializable(typeof(System.Collections.Generic.IEnumerable<Landeza.Server.Common.Data.LanguagesRow>))]
    public partial class ServerJsonContext : System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
