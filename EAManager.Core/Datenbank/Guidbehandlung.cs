using System.Data;
using System.Runtime.CompilerServices;
using Dapper;

namespace EAManager.Core.Datenbank;

/// <summary>
/// Die GUID-Behandlung fuer Dapper - GUIDs werden als Text in der Form "D" gespeichert.
/// </summary>
public sealed class Guidbehandlung : SqlMapper.TypeHandler<Guid>
{
    public static string AlsText(Guid wert) => wert.ToString("D");

    /// <summary>
    /// Accepts Guid, "D"-style text, or a 16-byte array. Anything else, including null, throws a
    /// DataException.
    /// </summary>
    public override Guid Parse(object wert) => wert switch
    {
        Guid g        => g,
        string s      => Guid.Parse(s),
        byte[] b      => new Guid(b),
        _             => throw new DataException(
                             "Aus " + (wert?.GetType().Name ?? "null") + " laesst sich keine GUID lesen."),
    };

    public override void SetValue(IDbDataParameter parameter, Guid wert)
    {
        // GUIDs are written as text so they compare equal to values read back through Parse.
        parameter.DbType = DbType.String;
        parameter.Value  = AlsText(wert);
    }

    /// <summary>
    /// Meldet die Behandlung beim Laden des Moduls bei Dapper an.
    /// </summary>
    /// <remarks>
    /// Entfernt zuvor Dappers eigene Typzuordnung fuer Guid und Guid?.
    /// </remarks>
    [ModuleInitializer]
    internal static void Anmelden()
    {
        // Dapper's built-in Guid mappings are removed first, otherwise they would take precedence
        // over this handler.
        SqlMapper.RemoveTypeMap(typeof(Guid));
        SqlMapper.RemoveTypeMap(typeof(Guid?));
        SqlMapper.AddTypeHandler<Guid>(new Guidbehandlung());
    }
}
