/*
 * Stores a language entity with an English name, a native name and International2Code.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.Data;

public class Language : Entity
{
    public string EnglishName { get; set; }
    public string NativeName { get; set; }
    public string International2Code { get; set; }
}
