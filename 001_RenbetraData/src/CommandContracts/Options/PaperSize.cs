namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The paper size a PDF export assigns to its document's page.</summary>
public enum PaperSize { Letter, Legal, Tabloid, Ledger, A0, A1, A2, A3, A4, A5, A6 }
