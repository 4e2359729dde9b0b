/*
 * Imports a whole tenant package into an SQLite database inside one transaction. After the
 * write-permission check and validation of name and identifier, it either empties an existing
 * tenant with the same identifier or inserts a new tenant row. It then inserts master data,
 * periods, booking circles, bookings, account movements, Grundlagen entries and the chosen year,
 * each row tagged with the tenant identifier. Notes gathered on the way, including accounts the
 * local chart of accounts lacks, are returned in the report. Nothing persists unless the commit is
 * reached, and the change marker is notified only after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using EAManager.Core.Repositories;
using Microsoft.Data.Sqlite;

namespace EAManager.Core.Austausch;

/// <summary>
/// Trägt ein Übergabepaket in eine Mandantendatenbank ein.
///
/// Die Zielkennung liest die Datei selbst aus -- die Empfangsseite muss
/// nichts mehr von Hand einkippen. Die Bezeichnung bleibt vorschlagsweise
/// aus dem Paket vorbelegt, lässt sich aber vor dem Einlesen umstellen.
///
/// Eingetragen wird in einer Transaktion: schlägt irgendetwas fehl, bleibt
/// die Datenbank unangetastet.
/// </summary>
public static class Paketeinleser
{
    /// <summary>
    /// Trägt das Paket ein. Ist der Mandant schon da, wird ersetzt, wenn
    /// ``bestehendenErsetzen`` gesetzt ist.
    /// </summary>
    public static Einlesebericht Einlesen(
        SqliteConnection ziel, Mandantenpaket paket,
        string? bezeichnung = null, Guid? kennung = null,
        bool bestehendenErsetzen = false, ISchreibrecht? schreibrecht = null,
        IAenderungsmerker? merker = null)
    {
        // The permission check runs before anything is read or opened, so a refused import leaves
        // no transaction behind.
        Schreibrecht.Pruefen(schreibrecht, "der Mandantenimport");

        // An explicit name wins over the package's suggestion; after trimming, a whitespace-only
        // name counts as empty and is rejected.
        var name = (bezeichnung ?? paket.Bezeichnung).Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("Der Mandant braucht eine Bezeichnung.");

        var hinweise = new List<string>();
        // A caller-supplied identifier overrides the package one, which lets a package arrive as
        // an additional tenant under a new identifier.
        var wer = kennung ?? paket.Kennung;
        if (wer == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Im Paket steht keine Mandantenkennung. Die Datei stammt aus einer älteren "
                + "Version; bitte den Mandanten dort neu exportieren.");
        }

        // Everything below uses this transaction; any exception before the commit disposes it
        // uncommitted, rolling back every insert and deletion.
        using var transaktion = ziel.BeginTransaction();

        // The lookup runs inside the transaction, so the existence check and the writes see the
        // same state.
        var vorhanden = Vorhanden(ziel, wer, transaktion);
        if (vorhanden is not null && !bestehendenErsetzen)
        {
            throw new InvalidOperationException(
                "Unter dieser Kennung steht bereits der Mandant "
                + $"\"{vorhanden.Bezeichnung}\" in der Datenbank. Er müsste zuerst weichen, "
                + "oder das Paket kommt als zusätzlicher Mandant unter neuer Kennung an.");
        }

        // Fremdschlüssel werden erst beim Abschluss geprüft; die Konten im
        // Paket werden unten einzeln nachgeprüft.
        ziel.Execute("PRAGMA defer_foreign_keys = ON", transaction: transaktion);

        // Replacement keeps the tenant row and its identifier, clears only its content with the
        // statements from Mandantenloeschung.NurInhalt, and renames it; its active flag stays as
        // it was.
        if (vorhanden is not null)
        {
            foreach (var sql in Mandantenloeschung.NurInhalt)
            {
                ziel.Execute(sql, new { mandant = wer }, transaktion);
            }
            ziel.Execute("UPDATE T_Mandant SET Bezeichnung = @name WHERE id = @wer",
                new { wer, name }, transaktion);
            hinweise.Add($"Der bestehende Mandant \"{vorhanden.Bezeichnung}\" wurde ersetzt "
                + $"({vorhanden.Buchungen} Buchungen sind dabei weggefallen).");
        }
        else
        {
            // Der erste Mandant an einer Datenbank wird der aktuelle.
            var erster = ziel.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM T_Mandant", transaction: transaktion) == 0;
            // The table is counted inside the same transaction, so an empty database yields aktiv
            // = 1 and any other count yields 0.
            ziel.Execute(
                "INSERT INTO T_Mandant (id, aktiv, Bezeichnung) VALUES (@wer, @aktiv, @name)",
                new { wer, aktiv = erster ? 1 : 0, name }, transaktion);
        }

        // Exactly one master-data row is written per tenant; the boolean SteuerDE is stored as 1
        // or 0.
        var stamm = paket.Stammdaten;
        ziel.Execute(
            "INSERT INTO T_Stammdaten\r\n    (mandant, GanzerName, Adresse, PlzOrt, Telefon, "
            + "Steuernummer, Referat,\r\n     AktuellerZeitraum, Bemerkung, SteuerDE)\r\nVALUES\r\n    "
            + "(@wer, @GanzerName, @Adresse, @PlzOrt, @Telefon, @Steuernummer, @Referat,\r\n     "
            + "@AktuellerZeitraum, @Bemerkung, @SteuerDE)",
            new
            {
                wer,
                stamm.GanzerName,
                stamm.Adresse,
                stamm.PlzOrt,
                stamm.Telefon,
                stamm.Steuernummer,
                stamm.Referat,
                stamm.AktuellerZeitraum,
                stamm.Bemerkung,
                SteuerDE = stamm.SteuerDE ? 1 : 0,
            },
            transaktion);

        // Periods, booking circles, bookings and movements keep the identifiers from the package;
        // only the tenant column is taken from the target identifier.
        foreach (var zr in paket.Zeitraeume)
        {
            ziel.Execute(
                "INSERT INTO T_Zeitraum (mandant, id, Jahr, Abgeschlossen) VALUES (@wer, @Id, @Jahr, "
                + "@Abgeschlossen)",
                new { wer, zr.Id, zr.Jahr, zr.Abgeschlossen },
                transaktion);
        }

        foreach (var bk in paket.Buchungskreise)
        {
            ziel.Execute("INSERT INTO T_BKreis (mandant, id, BKName, BKKurz) VALUES (@wer, @Id, @BKName, "
                + "@BKKurz)",
                new { wer, bk.Id, bk.BKName, bk.BKKurz },
                transaktion);
        }

        foreach (var bu in paket.Buchungen)
        {
            ziel.Execute(
                "INSERT INTO T_Buchungen\r\n    (mandant, ID, Wirtschaftsjahr, Buchungsdatum, Belegnummer, Steuersatz, Betrag,\r\n     [Text], BK, IstEU, IstDrittland, IstEinnahme, IstKFZ, IstGebaeude)\r\nVALUES\r\n    (@wer, @Id, @Wirtschaftsjahr, @Buchungsdatum, @Belegnummer, @Steuersatz, @Betrag,\r\n     @Text, @BK, @IstEU, @IstDrittland, @IstEinnahme, @IstKFZ, @IstGebaeude)",
                new
                {
                    wer,
                    bu.Id,
                    bu.Wirtschaftsjahr,
                    bu.Buchungsdatum,
                    bu.Belegnummer,
                    bu.Steuersatz,
                    bu.Betrag,
                    bu.Text,
                    bu.BK,
                    bu.IstEU,
                    bu.IstDrittland,
                    bu.IstEinnahme,
                    bu.IstKFZ,
                    bu.IstGebaeude,
                },
                transaktion);
        }

        foreach (var kb in paket.Kontenbewegungen)
        {
            ziel.Execute(
                "INSERT INTO t_kontenbewegungen (mandant, id, Buchungen_id, Konten_Nr, St_Betrag)\r\n"
                + "VALUES (@wer, @Id, @BuchungenId, @KontenNr, @StBetrag)",
                new { wer, kb.Id, kb.BuchungenId, kb.KontenNr, kb.StBetrag },
                transaktion);
        }

        // The change timestamp is the local import time, not a value carried in the package.
        foreach (var gr in paket.Grundlagen)
        {
            ziel.Execute(
                "INSERT INTO T_Grundlagen (mandant, Schluessel, Wert, Geaendert)\r\n"
                + "VALUES (@wer, @Schluessel, @Wert, @wann)",
                new
                {
                    wer,
                    gr.Schluessel,
                    gr.Wert,
                    wann = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                },
                transaktion);
        }

        // The selected year is optional; the note is added only when periods exist to choose from.
        if (paket.EingestelltesJahr is { } jahr)
        {
            ziel.Execute(
                "INSERT INTO T_Einstellungen (mandant, ZeitraumNummer) VALUES (@wer, @jahr)",
                new { wer, jahr },
                transaktion);
        }
        else if (paket.Zeitraeume.Count > 0)
        {
            hinweise.Add(
                "Im Paket war kein eingestelltes Wirtschaftsjahr vermerkt - es muss nach dem "
                + "Import einmal gewählt werden.");
        }

        // Unknown accounts only add a note and never abort the import.
        FehlendeKonten(ziel, paket, transaktion, hinweise);

        // With foreign keys deferred, any violation is reported here, and the whole import is then
        // rolled back.
        transaktion.Commit();

        // Notified only after a successful commit, so a failed import triggers no change notice.
        merker?.Vermerken();

        // The counts come from the package, not from the database, and the flag records whether an
        // existing tenant was replaced.
        return new Einlesebericht(
            wer,
            name,
            paket.Buchungen.Count,
            paket.Buchungskreise.Count,
            paket.Zeitraeume.Count,
            vorhanden is not null,
            hinweise);
    }

    /// <summary>
    /// Returns null when no tenant has this identifier; a missing name becomes an empty string, and
    /// bookings and periods are counted per tenant.
    /// </summary>
    private static Paketkennzeichen? Vorhanden(
        SqliteConnection ziel, Guid mandant, SqliteTransaction transaktion) =>
        ziel.QueryFirstOrDefault<Paketkennzeichen>(
            "SELECT m.id AS Id,\r\n       COALESCE(m.Bezeichnung, '') AS Bezeichnung,\r\n       (SELECT COUNT(*) FROM T_Buchungen b WHERE b.mandant = m.id) AS Buchungen,\r\n       (SELECT COUNT(*) FROM T_Zeitraum z  WHERE z.mandant = m.id) AS Jahre\r\nFROM T_Mandant m\r\nWHERE m.id = @mandant",
            new { mandant },
            transaktion);

    /// <summary>
    /// Vermerkt Konten aus dem Paket, die der Kontenplan dieser Datenbank
    /// nicht kennt, als Hinweis.
    /// </summary>
    private static void FehlendeKonten(
        SqliteConnection ziel, Mandantenpaket paket,
        SqliteTransaction transaktion, List<string> hinweise)
    {
        // Null account numbers are dropped and duplicates collapsed, so each number is looked up
        // once.
        var nummern = paket.Kontenbewegungen
            .Select(k => k.KontenNr)
            .OfType<long>()
            .Distinct()
            .ToList();
        // Without any numbers there is nothing to check, and the query with an empty list is
        // skipped.
        if (nummern.Count == 0) return;

        // Dapper expands the list parameter into the IN clause.
        var vorhanden = ziel.Query<long>(
            "SELECT Kontonummer FROM T_Kontenplan WHERE Kontonummer IN @nummern",
            new { nummern },
            transaktion).ToHashSet();

        // Example: numbers [4400, 1800, 9999] with only 4400 and 1800 in the chart yield [9999] in
        // the note.
        var fehlende = nummern.Where(n => !vorhanden.Contains(n)).ToList();
        if (fehlende.Count > 0)
        {
            hinweise.Add(
                "Das Paket verweist auf Konten, die diese Version nicht kennt: "
                + string.Join(", ", fehlende)
                + ". Buchungen darauf fehlen in den Auswertungen.");
        }
    }
}
