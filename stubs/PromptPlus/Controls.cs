// Stands in for the PromptPlus console library: an input prompt that reads one line of standard input.
namespace PPlus.Controls;

public class InputControl
{
    private readonly string prompt;

    public InputControl(string prompt)
    {
        this.prompt = prompt;
    }

    public ResultPrompt<string> Run()
    {
        Console.Write($"{prompt}: ");
        var line = Console.ReadLine() ?? throw new InvalidOperationException("Standard input has ended: there is no one to answer the prompt.");
        return new ResultPrompt<string>(line);
    }
}

public record ResultPrompt<T>(T Value);
