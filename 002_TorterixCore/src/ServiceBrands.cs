/*
 * Loads the brand list once from an embedded JSON resource and matches a brand either by its id
 * with a "brand-" prefix or by the domain of an email address.
 */
using MimeKit;
using System.Globalization;
using System.Reflection;
namespace Torterix.Core;
public sealed record ServiceBrand(string Id,string Name,string Color,string Path,string[] Domains,string Source);
public static class ServiceBrands
{
    public static readonly IReadOnlyList<ServiceBrand> All=Load();
    static ServiceBrand[] Load()
    {
        using var stream=typeof(ServiceBrands).Assembly.GetManifestResourceStream("Torterix.Core.service-brands.json")!;
        using var reader=new StreamReader(stream);
        return Json.Read<ServiceBrand[]>(reader.ReadToEnd());
    }
    public static ServiceBrand? Find(string id)=>All.FirstOrDefault(b=>"brand-"+b.Id==id);
    public static ServiceBrand? ForAddress(string address)
    {
        if(!InternetAddressList.TryParse(address,out var list)||list.Mailboxes.FirstOrDefault() is not MailboxAddress mailbox)return null;
        int at=mailbox.Address.LastIndexOf('@');
        if(at<1)return null;
        string domain;
        try{domain=new IdnMapping().GetAscii(mailbox.Address[(at+1)..].TrimEnd('.')).ToLowerInvariant();}
        catch(ArgumentException){return null;}
        // The domain is lowercased ASCII with any trailing dot removed, and it matches on equality
        // or as a subdomain: mail.example.com matches example.com, but notexample.com does not.
        return All.FirstOrDefault(b=>b.Domains.Any(d=>domain==d||domain.EndsWith("."+d,StringComparison.Ordinal)));
    }
}
