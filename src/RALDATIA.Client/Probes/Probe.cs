/*
 * Abstract base for probes whose subclasses supply type, value and identification text; the base
 * keeps the constructor's name.
 */
namespace RALDATIA.Client.Probes;

public abstract class Probe
{
    protected const string NameIdentifier = "name";
    private const string TypeIdentifier = "type";
    private const string ValueIdentifier = "value";
    public abstract string Type
    {
        get;
    }

    public abstract string Value
    {
        get;
    }

    public abstract string Identification
    {
        get;
    }

    protected Probe(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>
    /// True when the subclass's Value is null or empty, regardless of Name.
    /// </summary>
    public bool IsEmpty()
    {
        return string.IsNullOrEmpty(Value);
    }
}
