/*
 * Carries an error's title, description, type and log behaviour. These are set once in the
 * constructor and read only through the getter methods, because every property is private.
 */
namespace SimpleBackupWPF.Core.Models;

public class ErrorTextClass
{
    private string Title { get; }
    private string Description { get; }

    private ErrorTextType ErrorTextType { get; }

    /// <summary>
    /// It has a private setter, yet only the constructor assigns it.
    /// </summary>
    private LogBehaviour Behaviour { get; set; }

    public ErrorTextClass(string title, string description, ErrorTextType errorTextType,
        LogBehaviour behaviour = LogBehaviour.None)
    {
        Title = title;
        Description = description;
        ErrorTextType = errorTextType;
        Behaviour = behaviour;
    }

    public LogBehaviour GetBehaviour()
    {
        return Behaviour;
    }

    public string GetTitle()
    {
        return Title;
    }

    public string GetDescription()
    {
        return Description;
    }

    public ErrorTextType GetErrorTextType()
    {
        return ErrorTextType;
    }
}
