using Xunit;
using Microsoft.Extensions.Localization;
using ZaldeTec.Resources;

namespace ZaldeTec.Tests.WebApp;

public sealed class MultilanguageIdentityErrorDescriberTests
{
    [Fact]
    public void TranslatedMessage_IsFilledWithTheErrorArguments()
    {
        var describer = new MultilanguageIdentityErrorDescriber(
            new Localizer(new() { ["DuplicateUserName"] = "Имя {0} уже занято." }));

        var error = describer.DuplicateUserName("admin");

        Assert.Equal("DuplicateUserName", error.Code);
        Assert.Equal("Имя admin уже занято.", error.Description);
    }

    [Fact]
    public void MissingTranslation_KeepsTheBuiltInMessage()
    {
        var describer = new MultilanguageIdentityErrorDescriber(new Localizer(new()));

        var error = describer.PasswordTooShort(6);

        Assert.Equal("Passwords must be at least 6 characters.", error.Description);
    }

    private sealed class Localizer(Dictionary<string, string> texts)
        : IStringLocalizer<MultilanguageIdentityErrorDescriber>
    {
        public LocalizedString this[string name] => this[name, []];

        public LocalizedString this[string name, params object[] arguments] =>
            texts.TryGetValue(name, out var text)
                ? new LocalizedString(name, string.Format(text, arguments))
                : new LocalizedString(name, name, resourceNotFound: true);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }
}
