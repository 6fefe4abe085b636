/*
 * Builds a fixed catalogue of contact icons and works out which icon to show for an address. A
 * contact's stored manual choice wins when Find recognises it. Otherwise an address that matches a
 * service brand gets that brand's icon. With neither, the result is the empty automatic value.
 */
namespace Torterix.Core;
using MimeKit;

public sealed record BuddyIcon(string Id, string Name, string Group, string Shape, string Color);
public static class BuddyIcons
{
/// <summary>
/// Each of the eight colours yields a person, a star and a jewel, for example "person-blue",
/// "star-blue" and "dot-blue". Animals, faces and favorites follow, then one "brand-" icon for each
/// ServiceBrands entry. Favorite ids have no prefix, and a face's shape is its own id suffix.
/// </summary>
static List<BuddyIcon> Build()
{
    var list = new List<BuddyIcon>();
    foreach (var c in new[]{("blue","Ocean","#4989D5"),("green","Meadow","#71A564"),("orange","Tangerine","#E98C49"),("pink","Rose","#DD7DA0"),("purple","Lilac","#9B7CC3"),("red","Cherry","#D96B64"),("gold","Sunshine","#D8AE45"),("teal","Lagoon","#4AA5A1")})
    {
        list.Add(new("person-"+c.Item1,c.Item2+" person","People","person",c.Item3));
        list.Add(new("star-"+c.Item1,c.Item2+" star","Stars & colors","star",c.Item3));
        list.Add(new("dot-"+c.Item1,c.Item2+" jewel","Stars & colors","dot",c.Item3));
    }
    foreach (var c in new[]{("pip","Pip the fox"),("mochi","Mochi the cat"),("biscuit","Biscuit the corgi"),("bubbles","Bubbles the otter"),("kiwi","Kiwi the frog"),("dottie","Dottie the pigeon")}) list.Add(new("animal-"+c.Item1,c.Item2,"Delivery crew","animal","#E5EEE2"));
    foreach (var c in new[]{("happy","Big smile","#F5C95B"),("wink","A little wink","#F5C95B"),("love","Heart eyes","#F5B7BD"),("cool","Looking cool","#E9C15A"),("surprised","Oh!","#F5C95B"),("sad","Miss you","#A2C9E2")}) list.Add(new("face-"+c.Item1,c.Item2,"Faces",c.Item1,c.Item3));
    foreach (var c in new[]{("heart","Someone special","#DE6F80"),("flower","Flower friend","#A58AC8"),("coffee","Coffee companion","#B58B6D"),("music","Music lover","#779BCB"),("gift","A little surprise","#CE859B"),("camera","Photo friend","#81AAA2"),("work","Work colleague","#638EB9"),("home","Family & home","#DCAB69"),("sun","A ray of sunshine","#DBB456"),("moon","Night owl","#8C89BA"),("leaf","Nature lover","#86A975"),("ball","Play time","#819DB5")}) list.Add(new(c.Item1,c.Item2,"Little favorites",c.Item1,c.Item3));
    list.AddRange(ServiceBrands.All.Select(b=>new BuddyIcon("brand-"+b.Id,b.Name,"Brands","brand",b.Color)));
    return list;
}
/// <summary>
/// This list is built once, on first use of the type, so the order and the set of brands stay fixed
/// for the whole process.
/// </summary>
public static readonly IReadOnlyList<BuddyIcon> All = Build();
/// <summary>The explicit choice of a person's initials, which Find recognises.</summary>
public const string Initials = "initials";
/// <summary>No manual choice: the icon follows the address (automatic).</summary>
public const string Default = "";
/// <summary>
/// The picker's caption for a choice: the icon's name, "Automatic" for no manual choice and the
/// initials label for an id Find does not know.
/// </summary>
public static string CaptionFor(string? id) => string.IsNullOrEmpty(id) ? Localization.T("Automatic") : Localization.T(Find(id)?.Name ?? "Use their initials");
/// <summary>
/// "initials" gets a new record that is not in All. Any other id must match an Id exactly, case
/// included, or the result is null.
/// </summary>
public static BuddyIcon? Find(string? id) => id=="initials" ? new("initials","Use their initials","Personal","initials","#94ADC0") : All.FirstOrDefault(i=>i.Id==id);
/// <summary>
/// Normalises a stored choice: "initials" and known ids come back unchanged, and null or unknown
/// ids become the empty automatic value.
/// </summary>
public static string Valid(string? id) => Find(id)?.Id ?? "";
public static string Resolve(string? manualId, string address)
{ var valid = Valid(manualId); if (!string.IsNullOrEmpty(valid)) return valid; var brand=ServiceBrands.ForAddress(address); return brand==null?"":"brand-"+brand.Id; }
public static string Resolve(IEnumerable<Contact> people,string address)
{ var manual=ForAddress(people,address)?.BuddyIconId; return Resolve(manual,address); }
/// <summary>
/// Returns null when the address does not parse or holds no mailbox. Otherwise it returns the first
/// contact whose Email equals that mailbox's address, ignoring case.
/// </summary>
public static Contact? ForAddress(IEnumerable<Contact> people,string address)
{ if (!InternetAddressList.TryParse(address,out var list) || list.Mailboxes.FirstOrDefault() is not {} mailbox) return null; return people.FirstOrDefault(c=>c.Email.Equals(mailbox.Address,StringComparison.OrdinalIgnoreCase)); }
}
