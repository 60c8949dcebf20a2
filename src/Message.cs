/*
 * Result text plus a code; callers print code 1 even when silent.
 */
namespace UserInput;

public class Message
{
    public string Text { get; set; }

    public int Code { get; set; }
}
