/*
 * Checks the static Localization: formatting messages, marking unknown keys, switching language
 * and raising LanguageChanged.
 */
using System.Collections.Generic;
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void GetFormatsArgumentsAndMarksUnknownKeys()
        {
            // Russian is the current language here, and each argument is placed into the message.
            Assert.Equal("Не удалось запустить игру: boom", Localization.Get("LaunchError", "boom"));
            // An unknown key comes back as its name in square brackets.
            Assert.Equal("[NoSuchKey]", Localization.Get("NoSuchKey"));
        }

        [Fact]
        public void ToggleSwitchesLanguageOnceAndUnknownLanguageChangesNothing()
        {
            var raised = new List<string>();
            void OnChanged(object? sender, string language) => raised.Add(language);
            Localization.LanguageChanged += OnChanged;
            try
            {
                // Toggling switches ru to en and raises LanguageChanged once, with the new code.
                Localization.ToggleLanguage();
                Assert.Equal("en", Localization.CurrentLanguage);
                Assert.Equal("Quick Check", Localization.Get("QuickCheck"));
                Assert.Equal(new[] { "en" }, raised);

                // An unsupported code leaves the language unchanged and raises nothing.
                Localization.SetLanguage("de");
                Assert.Equal("en", Localization.CurrentLanguage);
                Assert.Single(raised);

                Localization.ToggleLanguage();
                Assert.Equal("ru", Localization.CurrentLanguage);
            }
            finally
            {
                // Localization is static, so the handler is removed and ru is restored so later
                // tests see the usual state.
                Localization.LanguageChanged -= OnChanged;
                Localization.SetLanguage("ru");
            }
        }
    }
}
