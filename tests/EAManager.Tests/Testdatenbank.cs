/*
 * Provides each test with a new SQLite database in its own temp folder, plus the repositories,
 * change marker, booking service and booking defaults built on it. Stamm and Buchung share one
 * Aenderungsmerker and the optional write permission. Buchen goes through BelegViewModel, so test
 * bookings pass the same checks as the window. Dispose closes the connection and removes the
 * folder.
 */
using EAManager.Core;
using EAManager.Core.Buchen;
using EAManager.Core.Datenbank;
using EAManager.Core.Repositories;
using EAManager.ViewModels;
using Microsoft.Data.Sqlite;

namespace EAManager.Tests;

/// <summary>
/// Eine frische Datenbank in einem eigenen Temp-Ordner, wie App sie anlegt, samt den
/// Repositories, die die Fenster bekommen.
/// </summary>
public sealed class Testdatenbank : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps the database files of separate tests apart.
    /// </summary>
    public string Ordner { get; } = Path.Combine(Path.GetTempPath(), "ea-test-" + Guid.NewGuid().ToString("N"));
    public string Pfad => Path.Combine(Ordner, "ea.db");
    public SqliteConnection Db { get; }
    public StammRepository Stamm { get; }
    public Aenderungsmerker Merker { get; } = new();
    public Belegbuchung Buchung { get; }
    public Buchungsvorgaben Vorgaben { get; }

    public Testdatenbank(ISchreibrecht? recht = null)
    {
        Directory.CreateDirectory(Ordner);
        Db = Datenbank.Anlegen(Pfad);
        Stamm = new StammRepository(Db, recht, Merker);
        Buchung = new Belegbuchung(Db, recht, Merker);
        Vorgaben = new Buchungsvorgaben(Path.Combine(Ordner, "buchungsvorgaben.json"));
    }

    /// <summary>Ein Mandant mit dem Jahr 2024 und zwei Buchungskreisen: (mandant, zeitraum, handel, miete).</summary>
    public (Guid Mandant, long Zeitraum, long Handel, long Miete) Einrichten(string name = "Muster")
    {
        var mandant = Stamm.LegeMandantAn(name);
        var zeitraum = Stamm.LegeJahrAn(mandant, 2024);
        // This repository gets null rather than the constructor's permission, but it does share
        // the Merker.
        var kreise = new BuchungskreisRepository(Db, null, Merker);
        return (mandant, zeitraum, kreise.Anlegen(mandant, "Handel", "H"), kreise.Anlegen(mandant, "Miete", "M"));
    }

    /// <summary>Bucht einen Beleg so, wie das Belegfenster es über sein Modell tut.</summary>
    public void Buchen(Guid mandant, long zeitraum, long kreis, DateOnly datum, decimal betrag, decimal satz,
        bool einnahme = false, bool eu = false, bool drittland = false, bool kfz = false, string text = "Beleg")
    {
        // The view model's year is taken from the booking date.
        var modell = new BelegViewModel(Buchung, Vorgaben, Stamm, mandant, zeitraum, datum.Year);
        modell.IstEinnahme = einnahme;
        modell.IstEU = eu;
        modell.IstDrittland = drittland;
        modell.IstKfz = kfz;
        modell.Buchungsdatum = datum;
        modell.Betrag = betrag;
        modell.Steuersatz = satz;
        modell.Text = text;
        // Single throws if the given circle Id is not among the model's circles.
        modell.Buchungskreis = modell.Buchungskreise.Single(k => k.Id == kreis);
        // On failure, the model's Hinweis becomes the assertion message.
        Assert.True(modell.Speichern(weiterbuchen: false), modell.Hinweis);
    }

    public void Dispose()
    {
        Db.Dispose();
        // Pooled connections are cleared so the database file is released before the folder is
        // deleted. An IOException during deletion is ignored.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Ordner, recursive: true); } catch (IOException) { }
    }
}

/// <summary>Ein Schreibrecht, das nichts erlaubt – der Lesemodus.</summary>
public sealed class Lesemodus : ISchreibrecht
{
    /// <summary>
    /// Passing this to Testdatenbank makes its repositories work without write permission.
    /// </summary>
    public bool DarfSchreiben => false;
}
