/*
 * Marker attribute for controllers or actions whose paths ExcludeFromSwaggerFilter removes from
 * the generated API document outside Development.
 */
using System;

namespace Landeza.Server.Common.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ExcludeFromSwaggerAttribute : Attribute
{
}
