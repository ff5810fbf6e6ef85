/*
 * Supplies System.Text.Json metadata so that UserDonation, UserEmailRecovery and UserGroup objects
 * can be serialized and deserialized through the ServerJsonContext resolver. A public property per
 * type fetches its JsonTypeInfo from Options and caches it, and the Options resolver builds it
 * through the matching Create_ method. Each Create_ method builds object metadata whose properties
 * come lazily from a PropInit method, which lists the type's own properties plus the ID inherited
 * from MongoDB.Entities.Entity. The PropInit methods also mark that ID as non-nullable by its
 * position in the array.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Landeza.Server.Common.Data;
using Landeza.Server.Common.Models.Data;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Json;

public partial class ServerJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the six property descriptors for UserDonation, each with a getter and setter that
    /// cast the boxed object back to the declaring type. The array order is relied on below,
    /// because the nullability flags are set by index.
    /// </summary>
    private static JsonPropertyInfo[] UserDonationPropInit(JsonSerializerOptions options)
    {
        // The PropertyName entries give the serialized names. JsonPropertyName is null because no
        // explicit name attribute applies, so the options' naming policy, if any, still applies.
        // The AttributeProviderFactory lambdas look up the matching PropertyInfo by reflection
        // only when attributes are requested. The lookup covers public and non-public instance
        // members, needs an exact property type and takes no index parameters.
        JsonPropertyInfo[] properties = [
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(UserDonation),
                    Converter = null,
                    Getter = static obj => ((UserDonation)obj).UserId,
                    Setter = static (obj, value) => ((UserDonation)obj).UserId = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "UserId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(UserDonation).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(UserDonation),
                    Converter = null,
                    Getter = static obj => ((UserDonation)obj).ProviderName,
                    Setter = static (obj, value) => ((UserDonation)obj).ProviderName = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ProviderName",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(UserDonation).GetProperty("ProviderName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(UserDonation),
                    Converter = null,
                    Getter = static obj => ((UserDonation)obj).PaymentId,
                    Setter = static (obj, value) => ((UserDonation)obj).PaymentId = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "PaymentId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(UserDonation).GetProperty("PaymentId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<int?>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(UserDonation),
                    Converter = null,
                    Getter = static obj => ((UserDonation)obj).Amount,
                    Setter = static (obj, value) => ((UserDonation)obj).Amount = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Amount",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(UserDonation).GetProperty("Amount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<DateTime>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(UserDonation),
                    Converter = null,
                    Getter = static obj => ((UserDonation)obj).CreationDate,
                    Setter = static (obj, value) => ((UserDonation)obj).CreationDate = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "CreationDate",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(UserDonation).GetProperty("CreationDate", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(DateTime), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(MongoDB.Entities.Entity),
                    Converter = null,
                    Getter = static obj => ((MongoDB.Entities.Entity)obj).ID,
                    Setter = static (obj, value) => ((MongoDB.Entities.Entity)obj).ID = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ID",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(MongoDB.Entities.Entity).GetProperty("ID", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
        ];
        // Index 5 is the inherited ID, the last of the six entries (UserId, ProviderName,
        // PaymentId, Amount, CreationDate, ID). If entries are inserted or reordered, these two
        // lines would flag the wrong property.
        properties[5].IsGetNullable = false;
        // With IsGetNullable and IsSetNullable both false, options that respect nullable
        // annotations reject a null ID when writing and a JSON null for ID when reading. With that
        // option off, the flags have no effect.
        properties[5].IsSetNullable = false;
        // The caller receives a fresh array on each invocation, so the index-based edits above
        // never touch a shared instance.
        return properties;
    }

    /// <summary>
    /// Gives strongly typed access to the UserEmailRecovery metadata, for example to pass straight
    /// to JsonSerializer.Serialize or Deserialize.
    /// </summary>
    public JsonTypeInfo<UserEmailRecovery> UserEmailRecovery
    {
        // The first read asks Options for the type info, which routes through the resolver to
        // Create_UserEmailRecovery, and stores the result in _UserEmailRecovery. Later reads
        // return the stored instance. The cast holds because the requested type is exactly
        // UserEmailRecovery.
        get => _UserEmailRecovery ??= (JsonTypeInfo<UserEmailRecovery>)Options.GetTypeInfo(typeof(global::Landeza.Server.Common.Models.User.UserEmailRecovery));
    }

    /// <summary>
    /// Produces the metadata the resolver hands out for UserEmailRecovery.
    /// </summary>
    private JsonTypeInfo<UserEmailRecovery> Create_UserEmailRecovery(JsonSerializerOptions options)
    {
        // If the runtime options carry a custom converter for this type, that converter's type
        // info is used as is, and the object metadata below is never built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<UserEmailRecovery>(options, out JsonTypeInfo<UserEmailRecovery> jsonTypeInfo))
        {
            // Instances are created through the public parameterless constructor, so
            // deserialization fills the object by setting properties. The property initializer
            // ignores its argument and uses the options captured from this call, and it only runs
            // when the serializer first needs the property list.
            JsonObjectInfoValues<UserEmailRecovery> objectInfo = new()
            {
                ObjectCreator = static () => new Models.User.UserEmailRecovery(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => UserEmailRecoveryPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Models.User.UserEmailRecovery).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
            };
            // SerializeHandler is null, so writing always goes through the property metadata
            // rather than a dedicated fast-path writer.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<UserEmailRecovery>(options, objectInfo);
            // Null number handling means the type adds no override, so the options' own setting
            // decides how numbers such as Amount are read and written.
            jsonTypeInfo.NumberHandling = null;
        }
        // This runs on both branches, so even converter-based type info is tagged as coming from
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists the three serialized properties of UserEmailRecovery. UserId and RecoveryCode are
    /// declared on the type itself, while ID is read and written through a cast to
    /// MongoDB.Entities.Entity.
    /// </summary>
    private static JsonPropertyInfo[] UserEmailRecoveryPropInit(JsonSerializerOptions options)
    {
        // The setters for UserId and RecoveryCode use the null-forgiving operator, which only
        // quiets compiler nullability warnings and adds no check at run time. ID's descriptor
        // names Entity as its declaring type, so its reflection lookup searches Entity rather than
        // UserEmailRecovery.
        JsonPropertyInfo[] properties = [
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Models.User.UserEmailRecovery),
                    Converter = null,
                    Getter = static obj => ((Models.User.UserEmailRecovery)obj).UserId,
                    Setter = static (obj, value) => ((Models.User.UserEmailRecovery)obj).UserId = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "UserId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(Models.User.UserEmailRecovery).GetProperty("UserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(Models.User.UserEmailRecovery),
                    Converter = null,
                    Getter = static obj => ((Models.User.UserEmailRecovery)obj).RecoveryCode,
                    Setter = static (obj, value) => ((Models.User.UserEmailRecovery)obj).RecoveryCode = value!,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "RecoveryCode",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(Models.User.UserEmailRecovery).GetProperty("RecoveryCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
            JsonMetadataServices.CreatePropertyInfo<string>(
                options,
                new()
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(MongoDB.Entities.Entity),
                    Converter = null,
                    Getter = static obj => ((MongoDB.Entities.Entity)obj).ID,
                    Setter = static (obj, value) => ((MongoDB.Entities.Entity)obj).ID = value,
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "ID",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(MongoDB.Entities.Entity).GetProperty("ID", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
                }),
        ];
        // Here ID sits at index 2, the last of three entries. As with UserDonation, inserting or
        // reordering entries would move these flags onto another property.
        properties[2].IsGetNullable = false;
        // These flags matter only when the options respect nullable annotations, in which case a
        // null ID fails serialization and deserialization.
        properties[2].IsSetNullable = false;
        // A new array is built per call, so each JsonTypeInfo owns its own descriptors.
        return properties;
    }

    /// <summary>
    /// Gives strongly typed access to the UserGroup metadata, on the same lazy pattern as
    /// UserEmailRecovery.
    /// </summary>
    public JsonTypeInfo<UserGroup> UserGroup
    {
        // Reading it resolves and caches the metadata in _UserGroup, and Options decides whether
        // Create_UserGroup is called.
        get => _UserGroup ??= (JsonTypeInfo<UserGroup>)Options.GetTypeInfo(typeof(global::Landeza.Server.Common.Models.User.UserGroup));
    }

    /// <summary>
    /// Builds UserGroup metadata with the same converter check, parameterless construction and lazy
    /// property list as Create_UserEmailRecovery.
    /// </summary>
    private JsonTypeInfo<UserGroup> Create_UserGroup(JsonSerializerOptions options)
    {
        // A converter registered on the options for UserGroup takes priority, and the
        // property-based metadata below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<UserGroup>(options, out JsonTypeInfo<UserGroup> jsonTypeInfo))
        {
            // The property list is taken from UserGroupPropInit when first needed, and it uses the
            // options captured by this call.
            JsonObjectInfoValues<UserGroup> objectInfo = new()
            {
                ObjectCreator = static () => new Models.User.UserGroup(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => UserGroupPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(Models.User.UserGroup).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null,
            };
            // With no serialize handler, output is produced from the property metadata.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<UserGroup>(options, objectInfo);
            // Number handling is left to the options, since the type declares none.
            jsonTypeInfo.NumberHandling = null;
        }
        // Both branches end here, so every returned UserGroup type info names this context as its
        // originating resolver.
        jsonTypeInfo.OriginatingResolver = this;
        // The result goes back to the caller, which for the UserGroup property is
        // Options.GetTypeInfo, before being stored in _UserGroup.
        return jsonTypeInfo;
    }
}
