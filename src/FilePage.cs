namespace NasDesk;

/// <summary>One page of a listing: its entries, the listing's total and the page's offset.</summary>
public sealed record FilePage(NasFile[] Files, int Total, int Offset);
