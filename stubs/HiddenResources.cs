// Stand-in for the program's hidden resources: its string table and the method bodies kept in an
// embedded resource. This source does not hold them, and nothing here decodes them: a string comes
// back as a visible marker, and every call of a hidden body is refused with NotSupportedException,
// which the commands report as an ordinary error result.
using System;
using System.IO;

/// <summary>Hidden strings: ajl(id) gives the marker "{hidden id}".</summary>
public static class StringTable
{
    public static string ajl(int id)
    {
        return "{hidden " + id + "}";
    }
}

/// <summary>Hidden method bodies.</summary>
public static class EmbeddedResources
{
    public static Stream GetResourceStream()
    {
        return Stream.Null;
    }

    public static ResourceHandle CreateResourceHandle()
    {
        return new ResourceHandle();
    }

    public sealed class ResourceHandle
    {
        /// <summary>Calls a hidden body that returns a value.</summary>
        public object crp(Stream resource, string name, params object[] args)
        {
            throw Refusal(name);
        }

        /// <summary>Calls a hidden body that returns nothing.</summary>
        public void apn(Stream resource, string name, params object[] args)
        {
            throw Refusal(name);
        }
    }

    public static NotSupportedException Refusal(string name)
    {
        return new NotSupportedException("Тело метода " + (name == string.Empty ? string.Empty : name + " ") + "скрыто в ресурсе, которого нет в этом исходном коде");
    }
}

public partial class KkmDriverBase
{
    /// <summary>Calls a driver's hidden body by name.</summary>
    protected void SendCommand(string name, params object[] args)
    {
        EmbeddedResources.CreateResourceHandle().apn(EmbeddedResources.GetResourceStream(), name, args);
    }
}
