/*
 * Reads a Windows shell link file in memory and returns the path it points to. After checking the
 * header, it skips the optional identifier list, reads the link-info block and builds the target
 * from a local root plus name, or from a network share plus name. Every offset read from the file
 * is checked against the data length first, and any shape it cannot follow yields null rather than
 * an exception.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace EAManager.Core.Austausch;

/// <summary>
/// Löst eine Windows-Verknüpfung (.lnk) auf, über die eine Paketdatei
/// geöffnet wurde.
/// </summary>
public static class Verknuepfung
{
    /// <summary>
    /// Length of the fixed header; the file's first 32-bit value must equal it.
    /// </summary>
    private const int Kopfgroesse = 0x4C;
    /// <summary>
    /// These two bits are tested in the link flags at offset 20 of the header.
    /// </summary>
    private const uint HatKennungsliste = 1 << 0;
    private const uint HatDateiangaben = 1 << 1;
    /// <summary>
    /// These two bits are tested in the link-info block's own flags at offset 8, not in the header
    /// flags.
    /// </summary>
    private const uint HatLokalenPfad = 1 << 0;
    private const uint HatNetzpfad = 1 << 1;

    /// <summary>
    /// Das Ziel der Verknüpfung, oder <see langword="null"/>, wenn die Datei
    /// gar keine ist oder sich nicht lesen lässt.
    /// </summary>
    public static string? Ziel(string lnk)
    {
        // Any failure reading the file, such as a missing file or denied access, results in null.
        try
        {
            return Ziel(File.ReadAllBytes(lnk));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Das Ziel aus der Verknüpfung im Speicher, oder <see langword="null"/>,
    /// wenn sie gar keine ist.
    /// </summary>
    public static string? Ziel(ReadOnlySpan<byte> daten)
    {
        if (daten.Length < Kopfgroesse || BinaryPrimitives.ReadInt32LittleEndian(daten) != Kopfgroesse)
            return null;

        var kennzeichen = BinaryPrimitives.ReadUInt32LittleEndian(daten[20..]);
        var stelle = Kopfgroesse;
        // The identifier list is a 2-byte length followed by that many bytes; a length of 0x14
        // moves the position from 76 to 98.
        if ((kennzeichen & HatKennungsliste) != 0)
        {
            if (daten.Length < stelle + 2) return null;
            stelle += 2 + BinaryPrimitives.ReadUInt16LittleEndian(daten[stelle..]);
        }
        // Without a link-info block, or with fewer than 28 bytes left for it, no target can be
        // formed.
        if ((kennzeichen & HatDateiangaben) == 0 || stelle < 0 || daten.Length < stelle + 28)
            return null;

        var angaben = daten[stelle..];
        var groesse = BinaryPrimitives.ReadUInt32LittleEndian(angaben);
        // The block is cut to its declared size, so later offsets cannot reach past it.
        if (groesse < 28 || groesse > angaben.Length) return null;
        angaben = angaben[..(int)groesse];

        var anlagen = BinaryPrimitives.ReadUInt32LittleEndian(angaben[4..]);
        var art = BinaryPrimitives.ReadUInt32LittleEndian(angaben[8..]);

        // Wide strings are used only when the block header is at least 36 bytes; otherwise, or if
        // they are missing, the narrow fields are read.
        var breit = anlagen >= 36 && angaben.Length >= 36;
        var name = (breit ? Text(angaben, 32, breit: true) : null)
            ?? Text(angaben, 24, breit: false)
            ?? "";

        // The root and the name are joined without a separator; an empty or missing root gives
        // null.
        if ((art & HatLokalenPfad) != 0)
        {
            var wurzel = (breit ? Text(angaben, 28, breit: true) : null)
                ?? Text(angaben, 16, breit: false);
            return string.IsNullOrEmpty(wurzel) ? null : wurzel + name;
        }

        if ((art & HatNetzpfad) != 0)
        {
            // Trailing backslashes are trimmed from the share so exactly one separates it from the
            // name; with an empty name, the share alone is returned.
            var freigabe = Freigabe(angaben)?.TrimEnd('\\');
            return string.IsNullOrEmpty(freigabe) ? null : name.Length > 0 ? freigabe + "\\" + name : freigabe;
        }

        return null;
    }

    /// <summary>
    /// Reads the share name from the sub-block whose offset sits at 20; its wide name field at 20
    /// is used only when the value at 8 exceeds 20.
    /// </summary>
    private static string? Freigabe(ReadOnlySpan<byte> angaben)
    {
        if (angaben.Length < 24) return null;
        var versatz = BinaryPrimitives.ReadUInt32LittleEndian(angaben[20..]);
        if (versatz == 0 || versatz >= (uint)angaben.Length) return null;

        var freigabe = angaben[(int)versatz..];
        var groesse = BinaryPrimitives.ReadUInt32LittleEndian(freigabe);
        if (groesse < 20 || groesse > (uint)freigabe.Length)
            return null;
        freigabe = freigabe[..(int)groesse];

        var anlagen = BinaryPrimitives.ReadUInt32LittleEndian(freigabe[8..]);
        return (anlagen > 20 ? Text(freigabe, 20, breit: true) : null)
            ?? Text(freigabe, 8, breit: false);
    }

    /// <summary>
    /// Der nullterminierte Text, auf den die Zeigerstelle weist, oder
    /// <see langword="null"/>, wenn der Versatz <c>0</c> ist oder aus den
    /// Daten hinausführt.
    /// </summary>
    private static string? Text(ReadOnlySpan<byte> angaben, int zeigerstelle, bool breit)
    {
        if (angaben.Length < zeigerstelle + 4) return null;
        var versatz = BinaryPrimitives.ReadUInt32LittleEndian(angaben[zeigerstelle..]);
        if (versatz == 0 || versatz >= (uint)angaben.Length) return null;

        var rest = angaben[(int)versatz..];
        // Narrow text is read as Latin-1 up to the first zero byte; wide text is scanned in 2-byte
        // steps for a double zero and decoded as UTF-16 little-endian. Without a terminator,
        // either case yields null.
        if (!breit)
        {
            var ende = rest.IndexOf((byte)0);
            return ende < 0 ? null : Encoding.Latin1.GetString(rest[..ende]);
        }

        for (var i = 0; i + 1 < rest.Length; i += 2)
        {
            if (rest[i] == 0 && rest[i + 1] == 0)
                return Encoding.Unicode.GetString(rest[..i]);
        }
        return null;
    }
}
