/*
 * Copies a client's master data once, in the constructor, into editable properties and writes them
 * back on Speichern. Speichern stores nothing unless GanzerName holds some non-whitespace text,
 * and it puts the refusal message into Hinweis. Text is trimmed only when saving, not while
 * editing. Changes made elsewhere after construction are not picked up by this instance.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using EAManager.Core.Repositories;

namespace EAManager.ViewModels;

/// <summary>
/// Die Stammdaten des Mandanten - sie stehen im Kopf jeder Auswertung.
/// </summary>
public sealed partial class StammdatenViewModel : ObservableObject
{
    private readonly StammRepository _stamm;
    private readonly Guid _mandant;

    public StammdatenViewModel(StammRepository stamm, Guid mandant, string mandantname)
    {
        _stamm = stamm;
        _mandant = mandant;

        Mandantname = mandantname;

        // These are one-time copies; the repository is not read again before saving.
        var vorhanden = stamm.Stammdaten(mandant);
        GanzerName = vorhanden.GanzerName;
        Adresse = vorhanden.Adresse;
        PlzOrt = vorhanden.PlzOrt;
        Telefon = vorhanden.Telefon;
        Referat = vorhanden.Referat;
        Steuernummer = vorhanden.Steuernummer;
        SteuerDE = vorhanden.SteuerDE;
    }

    public string Mandantname { get; }

    [ObservableProperty] private string ganzerName = string.Empty;
    [ObservableProperty] private string adresse = string.Empty;
    [ObservableProperty] private string plzOrt = string.Empty;
    [ObservableProperty] private string telefon = string.Empty;
    [ObservableProperty] private string referat = string.Empty;
    [ObservableProperty] private string steuernummer = string.Empty;
    [ObservableProperty] private bool steuerDE;

    [ObservableProperty] private string? hinweis;

    public string? Beanstandung()
    {
        // Only the name is required; every other field may stay empty.
        if (!string.IsNullOrWhiteSpace(GanzerName))
        {
            return null;
        }
        return "Bitte einen Namen eintragen - er steht im Kopf jeder Auswertung.";
    }

    /// <summary>True, wenn die Daten gültig sind und gespeichert wurden.</summary>
    public bool Speichern()
    {
        // On success this sets Hinweis to null, which clears any earlier message.
        Hinweis = Beanstandung();
        if (Hinweis is not null)
        {
            return false;
        }

        // Each text field is trimmed, so "  Muster " is stored as "Muster"; SteuerDE is saved as
        // it is.
        _stamm.SpeichereStammdaten(_mandant, new Stammdaten
        {
            GanzerName = GanzerName.Trim(),
            Adresse = Adresse.Trim(),
            PlzOrt = PlzOrt.Trim(),
            Telefon = Telefon.Trim(),
            Referat = Referat.Trim(),
            Steuernummer = Steuernummer.Trim(),
            SteuerDE = SteuerDE
        });
        return true;
    }
}
