/*
 * Checks resources and branding helpers without any server: a locale catalogue for each offered
 * language, sender brand lookup by domain, and footer and logo insertion into outgoing mail that
 * happens only once.
 */
using MimeKit;
using Torterix.Core;

namespace Torterix.Core.Tests;

public class ResourceTests
{
    [Fact]
    public void EveryOfferedLanguageHasACatalogue()
    {
        foreach (var language in Localization.Languages)
            Assert.NotNull(typeof(Localization).Assembly.GetManifestResourceStream("Torterix.Locales." + language.Code + ".json"));
    }

    [Fact]
    public void ServiceBrandsMatchTheirDomainsAndSubdomainsOnly()
    {
        Assert.Equal("github", ServiceBrands.ForAddress("GitHub <notifications@github.com>")?.Id);
        Assert.Equal("instagram", ServiceBrands.ForAddress("security@mail.instagram.com")?.Id);
        // A domain that merely ends in the brand's name, with no dot before it, gets no brand.
        Assert.Null(ServiceBrands.ForAddress("noreply@evilgithub.com"));
    }

    [Fact]
    public void OutgoingMailGetsTheFooterAndLogoOnce()
    {
        var message = new MimeMessage { Subject = "Hello" };
        message.Body = new BodyBuilder { TextBody = "Hi", HtmlBody = "<p>Hi</p>" }.ToMessageBody();
        Assert.True(OutgoingBranding.Apply(message));
        // The second Apply returns false, and the single logo part shows that nothing was added
        // twice.
        Assert.False(OutgoingBranding.Apply(message));
        var logo = Assert.Single(message.BodyParts.OfType<MimePart>(), p => p.ContentId == OutgoingBranding.LogoContentId);
        Assert.Equal("image/png", logo.ContentType.MimeType);
        Assert.EndsWith(OutgoingBranding.PlainFooter, message.TextBody);
    }
}
