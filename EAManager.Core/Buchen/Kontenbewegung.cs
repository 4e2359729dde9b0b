namespace EAManager.Core.Buchen;

/// <summary>Ein Betrag auf einem Konto, der aus einer Buchung entsteht.</summary>
public sealed record Kontenbewegung(int Kontonummer, decimal Betrag);
