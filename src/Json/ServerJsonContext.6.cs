using System.Text.Json.Serialization;

namespace Landeza.Server.Common.Json
{
	/// <summary>
	/// https://learn.microsoft.com/en-us/aspnet/core/performance/intro#json-serialization
	/// </summary>
	[JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]



	[JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ProblemDetails))]
	[JsonSerializable(typeof(Microsoft.AspNetCore.Mvc.ValidationProblemDetails))]
	[JsonSerializable(typeof(Microsoft.AspNetCore.Http.HttpValidationProblemDetails))]
	[JsonSerializable(typeof(Models.Data.AllData))]
	[JsonSerializable(typeof(System.Collections.Generic.List<Models.User.User>))]
	[JsonSerializable(typeof(System.Collections.Generic.List<Models.Data.collanonquick>))]
	[JsonSerializable(typeof(System.Collections.Generic.IEnumerable<Data.LanguagesRow>))]
	
	public partial class ServerJsonContext : JsonSerializerContext
	{
	}
}
