namespace Torterix.Core;

/// <summary>
/// Record equality compares the List members by reference, so two drafts holding equal items in
/// different list instances are not equal. A with-expression copy shares those same lists with the
/// source. The settable properties below also take part in equality.
/// </summary>
public sealed record Draft(
    string Id,
    string AccountId,
    string To,
    string Subject,
    string Body,
    List<string> Attachments) {

    /// <summary>
    /// Stays 0 until something assigns it.
    /// </summary>
    public long UpdatedAt { get; set; }
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Paper { get; set; } = "plain";
    public string Font { get; set; } = "serif";
    public double FontSize { get; set; } = 16;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public string Alignment { get; set; } = "left";
    public List<string> Stickers { get; set; } = [];
    public List<InlineCartoon> Cartoons { get; set; } = [];
    public List<LetterTextStyle> TextStyles { get; set; } = [];
    public LetterArtwork? Letter { get; set; }
    public StationeryTemplate? CustomStationery { get; set; }
    public InlineCartoon? Card { get; set; }
    public InlineCartoon? CardAnimation { get; set; }
    public EcardPresentation? CardDesign { get; set; }
    public string CardTitle { get; set; } = "";
    public string CardGreeting { get; set; } = "";
    public string CardSubject { get; set; } = "";
    public bool Receipt { get; set; }
    public string SignatureId { get; set; } = "";
    public string SignatureHtml { get; set; } = "";
    public string SignatureText { get; set; } = "";
    public bool SignatureAutomatic { get; set; }
    public bool SignatureInitialized { get; set; }
    // Threading context carried from a reply/forward so the message we
    // send still threads into the original conversation. Unset for a
    // brand-new draft.
    public string? InReplyTo { get; set; }
    /// <summary>
    /// Starts empty rather than null, so callers can append without a null check, unlike InReplyTo.
    /// </summary>
    public List<string> References { get; set; } = [];
    public QuotedLetter? Quote { get; set; }
    /// <summary>
    /// The OpenPGP key the composer signs with; null until one is chosen (this build keeps no keys).
    /// </summary>
    public string? SigningKeyId { get; set; }
}
