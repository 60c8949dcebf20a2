// Stands in for the PromptPlus console library: plain console input, no colours.
using System.Globalization;
using PPlus.Controls;

namespace PPlus;

public static class PromptPlus
{
    public static PromptConfig Config { get; } = new();

    public static IDisposable EscapeColorTokens() => new NoColorScope();

    public static InputControl Input(string prompt) => new(prompt);

    private class NoColorScope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

public class PromptConfig
{
    public CultureInfo DefaultCulture { get; set; }
}
