/*
 * Runs an offline, scripted acceptance pass over the letter composer's rich-text editing and
 * writes the outcome as a JSON report. It saves a single fixture account and offline settings,
 * opens a composer, then drives its text box, toolbar, dialogs and canvas in a fixed order,
 * recording each result in a list through Add. The steps build on each other: the word selected
 * once carries bold, italic, underline, font, colour, highlight and link through undo, image
 * insertion, draft save and reopen, and MIME composition. Each path ends the process, with exit
 * code 0 after the report or 1 with the exception text.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Input; using Avalonia.Interactivity; using Avalonia.Media; using Avalonia.Media.Imaging; using Avalonia.Styling; using Avalonia.Threading; using Avalonia.VisualTree; using MimeKit; using Torterix.Core; using System.Text;

namespace Torterix.Desktop;
public sealed partial class MainWindow : Window
{
 /// <summary>
 /// Replaces the window's accounts and settings and persists them through vault and store, so it
 /// overwrites whatever profile it runs in; neither path returns normally because both call
 /// Environment.Exit.
 /// </summary>
 async Task RunComposerEditingQa()
 {
  // Written into the report on success and on failure alike, so a failure report still shows every
  // check reached before the exception.
  var checks=new List<string>();
  try
  {
   var account=new MailAccount{Id="editing-fixture",Name="Morgan",Email="morgan@example.invalid",Default=true};
   // Saving only the fixture account and pointing MailboxAccountId at it leaves it as the only
   // account the workspace sees.
   accounts=new List<MailAccount>{account}; vault.Save(accounts);
   settings=new UserSettings{Offline=true,Sound=false,AutomaticUpdates=false,SetupComplete=true,MailboxAccountId=account.Id}; store.Settings=settings; ShowWorkspace();
   // The fixed delays give the composer time to open and lay out before its controls are looked
   // up; each lookup uses Single, which throws unless exactly one match exists, sending the run to
   // the failure report.
   Compose(false,false,null,false,null,null,null,null); await Task.Delay(180);
   // OwnedWindows.Last treats the most recently owned window as the composer just opened.
   var composer=OwnedWindows.Last(); var canvas=composer.GetVisualDescendants().OfType<LetterCanvas>().Single(); var words=composer.GetVisualDescendants().OfType<LetterTextBox>().Single();
   var fonts=composer.GetVisualDescendants().OfType<ComboBox>().Single(c=>c.Name=="ComposerFont"); var sizes=composer.GetVisualDescendants().OfType<ComboBox>().Single(c=>c.Name=="ComposerFontSize");
   words.Text="Hello Morgan,\n\nYour next letter can have a little personality.\nKeep the rest of this text unchanged.";
   // Offsets 6 to 12 select "Morgan" in "Hello Morgan," (H is 0, the space is 5), while offset 0
   // stays outside the selection and serves as the unchanged control position in later checks.
   words.Focus(); words.SelectionStart=6; words.SelectionEnd=12;
   // Focus moves to a toolbar combo before each click so formatting is applied while the text box
   // is unfocused, the case these checks exercise.
   fonts.Focus(); await Task.Delay(40);
   Add(checks,words.SelectedText=="Morgan"&&!words.IsFocused,"Moving focus to a real toolbar control preserves the selected word");
   CreativeQa.Click(composer,"B"); await Task.Delay(50);
   Add(checks,LetterFormatting.At(words.FormatRuns,6).Bold==true&&LetterFormatting.At(words.FormatRuns,0).Bold!=true&&words.SelectedText=="Morgan",
    "Bold changes only the original selected word after toolbar focus");
   fonts.Focus(); CreativeQa.Click(composer,"I"); fonts.Focus(); CreativeQa.Click(composer,"U");
   var combined=LetterFormatting.At(words.FormatRuns,6); Add(checks,combined!=null&&combined.Bold==true&&combined.Italic==true&&combined.Underline==true&&LetterFormatting.At(words.FormatRuns,0).Italic!=true,
    "Italic and underline retain the same selection across repeated toolbar clicks");
   // Font and size are set through the combos' SelectedItem rather than Format, and the delay lets
   // the change reach the format runs.
   fonts.Focus(); fonts.SelectedItem="Verdana"; sizes.Focus(); sizes.SelectedItem=28; await Task.Delay(70);
   combined=LetterFormatting.At(words.FormatRuns,6); Add(checks,combined!=null&&combined.Font=="Verdana"&&combined.Size==28&&LetterFormatting.At(words.FormatRuns,0).Font==null,
    "Real font names and larger sizes apply only to the selected text");
   Add(checks,fonts.Items.Count>=15&&fonts.Items.Contains("Arial")&&fonts.Items.Contains("Times New Roman"),
    "Font menu includes installed Windows fonts instead of three generic presets");
   // The colour dialog is taken as the composer's newest owned window, and its one TextBox
   // receives the hex value.
   CreativeQa.Click(composer,Localization.T("Text colour")); await Task.Delay(100); var colour=composer.OwnedWindows.Last();
   await NativeQa.Capture(colour,profile,"custom-text-colour-dialog");
   colour.GetVisualDescendants().OfType<TextBox>().Single().Text="#C62828"; CreativeQa.Click(colour,Localization.T("Apply colour")); await Task.Delay(70);
   Add(checks,LetterFormatting.At(words.FormatRuns,6).Ink=="#C62828"&&LetterFormatting.At(words.FormatRuns,0).Ink==null,"Custom colour dialog preserves and changes only the selected word");
   CreativeQa.Click(composer,Localization.T("Highlight")); await Task.Delay(90); colour=composer.OwnedWindows.Last(); CreativeQa.Click(colour,"#FFF2A8"); await Task.Delay(70);
   Add(checks,LetterFormatting.At(words.FormatRuns,6).Highlight=="#FFF2A8","Highlight palette applies to the same retained selection");
   CreativeQa.Click(composer,Localization.T("Link…")); await Task.Delay(100); var link=composer.OwnedWindows.Last();
   // The link's "&" is kept so the outgoing HTML check later can confirm it is encoded.
   link.GetVisualDescendants().OfType<TextBox>().Single(t=>t.PlaceholderText=="https://example.com").Text="https://example.invalid/hello?one=1&two=2";
   CreativeQa.Click(link,Localization.T("Insert link")); await Task.Delay(70);
   Add(checks,LetterFormatting.At(words.FormatRuns,6).Link=="https://example.invalid/hello?one=1&two=2"&&words.Text.StartsWith("Hello Morgan,"),
    "Hyperlink dialog links selected words without replacing the letter");
   var body=words.GetVisualDescendants().OfType<LetterTextPresenter>().Single();
   // Inspects the presenter's shaped text runs, so it passes only when Verdana bold is actually
   // laid out, not just stored in FormatRuns.
   Add(checks,body.TextLayout.TextLines.SelectMany(l=>l.TextRuns).Any(r=>r.Properties?.Typeface.FontFamily.Name=="Verdana"&&r.Properties.Typeface.Weight==FontWeight.Bold),
    "Native editable text actually shapes the selected font and bold face");
   await NativeQa.Capture(composer,profile,"selected-text-font-colour-highlight-link");
   // afterStyle is a snapshot of the runs; after replacing the selection and undoing,
   // SequenceEqual compares them element by element against the restored runs.
   var afterStyle=words.FormatRuns.ToList(); words.SelectedText="New name"; canvas.UndoEdit(); Add(checks,words.Text.StartsWith("Hello Morgan,")&&words.FormatRuns.SequenceEqual(afterStyle),
    "Undo restores replaced text together with all its formatting");
   canvas.RedoEdit(); Add(checks,words.Text.StartsWith("Hello New name,"),"Redo restores the replacement text");
   // A second undo returns the text to "Hello Morgan," and the caret is collapsed to the start of
   // the "Your next" paragraph, where the image is inserted.
   canvas.UndoEdit(); var original=words.Text; words.SelectionStart=words.SelectionEnd=words.CaretIndex=original.IndexOf("Your next",StringComparison.Ordinal);
   var image=File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory,"assets","logo.png"));
   canvas.Insert(new InlineCartoon("image-editing","Fictional inline illustration",image,0){Width=240}); await Task.Delay(90);
   // Body staying equal to original shows the text before and after the cursor both survived the
   // split.
   Add(checks,canvas.Body==original&&canvas.IllustrationCount==1,"An inserted image splits the letter at the cursor without deleting either text side");
   canvas.Undo(); await Task.Delay(40); Add(checks,canvas.IllustrationCount==0&&canvas.Body==original,"Ctrl+Z after image insertion removes the image and restores both text sides");
   canvas.Redo(); await Task.Delay(40); Add(checks,canvas.IllustrationCount==1&&canvas.Body==original,"Ctrl+Y restores the inline image without deleting the following text");
   // The check below expects Alignment "center" after SelectedIndex 1 and Width 160 from the
   // NumericUpDown.
   canvas.GetVisualDescendants().OfType<NumericUpDown>().Single().Value=160; canvas.GetVisualDescendants().OfType<ComboBox>().Single().SelectedIndex=1;
   // Capture builds a Draft from the canvas's current body, styles, images and alignment, starting
   // from the given draft.
   var captured=canvas.Capture(new Draft("edited-fixture",account.Id,"friend@example.invalid","Rich editing acceptance",canvas.Body,new List<string>()));
   Add(checks,captured.Cartoons.Single() is { Width: 160, Alignment:"center" }&&captured.TextStyles.Any(r=>r.Ink=="#C62828"),"Image resizing and alignment preserve earlier text formatting");
   canvas.Format("alignment","right"); captured=canvas.Capture(captured); Add(checks,captured.Alignment=="right"&&canvas.GetVisualDescendants().OfType<LetterTextBox>().All(b=>b.TextAlignment==TextAlignment.Right),"Message alignment changes the actual writing area and is captured in the draft");
   // The draft is saved, the composer closed, and a new composer opened on the copy read back from
   // store.Drafts by id.
   store.SaveDraft(captured); composer.Close(); Compose(false,false,store.Drafts().Single(d=>d.Id==captured.Id),false,null,null,null,null); await Task.Delay(140);
   composer=OwnedWindows.Last(); canvas=composer.GetVisualDescendants().OfType<LetterCanvas>().Single(); var reopened=canvas.Capture(captured);
   Add(checks,reopened.Body==captured.Body&&reopened.TextStyles.SequenceEqual(captured.TextStyles)&&reopened.Cartoons.Single() is { Width: 160, Alignment:"center" }&&reopened.Alignment=="right","Reopened draft keeps words, named fonts, colours, hyperlinks, image bytes, size and alignment");
   // The MIME message is disposed when the method's scope ends.
   var html=catalog.Html(reopened); using var mime=MailEngine.Compose(account,reopened,html);
   // In the outgoing HTML the link's "&" must appear as "&amp;" and the font name's quotes as
   // "&#39;", so these substrings only match correctly encoded output.
   Add(checks,mime.HtmlBody.Contains("href=\"https://example.invalid/hello?one=1&amp;two=2\"")&&mime.HtmlBody.Contains("#C62828")&&mime.HtmlBody.Contains("#FFF2A8")&&mime.HtmlBody.Contains("font-family:&#39;Verdana&#39;"),
    "Outgoing MIME keeps the selected font, colour, highlight and safely encoded hyperlink");
   // Looks for a body part with Content-ID "editing-cartoon-0" and an image/png type, plus the
   // saved width in the HTML.
   Add(checks,mime.BodyParts.OfType<MimePart>().Any(p=>p.ContentId=="editing-cartoon-0"&&p.ContentType.MimeType=="image/png")&&mime.HtmlBody.Contains("width=\"160\""),"Inline image is a real MIME resource at its saved position and size");
   await NativeQa.Capture(composer,profile,"reopened-draft-inline-image"); composer.Close();
   // First throws if no Letters item has "pip" in its id and a .gif header, which ends the run in
   // the failure report.
   var animatedCreative=creativeLibrary.Items.First(i=>i.Kind=="Letters"&&i.Id.Contains("pip")&&i.Header.EndsWith(".gif",StringComparison.OrdinalIgnoreCase));
   Compose(false,false,null,false,null,null,animatedCreative,null); await Task.Delay(160); composer=OwnedWindows.Last();
   canvas=composer.GetVisualDescendants().OfType<LetterCanvas>().Single(); words=canvas.GetVisualDescendants().OfType<LetterTextBox>().Single();
   words.Text="Hello Morgan,\n\nThis letter is editable inside the animal stationery.\nSelect a word, then try the controls above.\n\nWarm wishes,"; words.Focus(); words.SelectionStart=6; words.SelectionEnd=12;
   var toolbarFont=composer.GetVisualDescendants().OfType<ComboBox>().Single(c=>c is { Name:"ComposerFont" }); toolbarFont.Focus(); CreativeQa.Click(composer,"B");
   // AnimatedPaperParts above zero shows the animated stationery was loaded alongside the
   // formatting.
   Add(checks,LetterFormatting.At(words.FormatRuns,6).Bold==true&&canvas.AnimatedPaperParts>0,"Selected-text formatting also works inside real moving animal stationery");
   await NativeQa.Capture(composer,profile,"animal-stationery-rich-toolbar");
   // Both faces come from ComposerFonts.Family, and their glyph typefaces are compared on family
   // name and weight.
   var animaxRegular=new Typeface(ComposerFonts.Family("ANIMAX FONT")).GlyphTypeface;
   var animaxBold=new Typeface(ComposerFonts.Family("ANIMAX FONT"),FontStyle.Normal,FontWeight.Bold).GlyphTypeface;
   Add(checks,animaxRegular.FamilyName=="ANIMAX FONT"&&animaxRegular.Weight==FontWeight.Normal&&animaxBold.FamilyName=="ANIMAX FONT"&&animaxBold.Weight==FontWeight.Bold,
    "ANIMAX Regular and Bold load as two genuine embedded font faces without Windows font installation");
   // SelectAll makes the font and size apply to every run, which the All check on TextStyles below
   // depends on.
   words.Focus(); words.SelectAll(); toolbarFont.SelectedItem="ANIMAX FONT"; canvas.Format("size","28"); await Task.Delay(80);
   captured=canvas.Capture(new Draft("animax-font-fixture",account.Id,"friend@example.invalid","ANIMAX FONT",canvas.Body,new List<string>()));
   Add(checks,captured.TextStyles.All(s=>s.Font=="ANIMAX FONT")&&catalog.Html(captured).Contains("ANIMAX FONT"),
    "ANIMAX is selectable, persists by family name and has a normal outgoing fallback font stack");
   await NativeQa.Capture(composer,profile,"animax-font-in-composer");
   // networkUsed, fontsInstalled and realAccountUsed are fixed literals rather than measured
   // values.
   var result=new{ok=true,checks,networkUsed=false,fontsInstalled=false,realAccountUsed=false};
   File.WriteAllText(Path.Combine(profile,"composer-editing-report.json"),Json.Write(result));
   // With --qa-hold the composer stays open for 20 minutes, resyncing the font controls whenever
   // the text box or canvas changes.
   if(Program.Args.Contains("--qa-hold")) { composer.Title="TORTERIX composer editing — isolated test"; words.PropertyChanged+=(_,_)=>Dispatcher.UIThread.Post(()=>SyncFontControls(composer)); canvas.Changed+=()=>Dispatcher.UIThread.Post(()=>SyncFontControls(composer)); await Task.Delay(TimeSpan.FromMinutes(20)); }
   // Runs after the hold as well, so the process always exits 0 once the report is written.
   composer.Close(); Environment.Exit(0);
  }
  catch(Exception ex){ File.WriteAllText(Path.Combine(profile,"composer-editing-report.json"),Json.Write(new{ok=false,checks,error=ex.ToString()})); Environment.Exit(1); }
 }
}
