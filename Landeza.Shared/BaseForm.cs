namespace Landeza.Shared;

/// <summary>
/// Base of the forms a client submits; the non-abstract subclasses can be filled by text extraction.
/// </summary>
public abstract class BaseForm
{
}
