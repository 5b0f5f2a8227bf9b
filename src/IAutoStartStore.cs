namespace NasDesk;

/// <summary>Where the autostart command is kept (the Run key on Windows).</summary>
public interface IAutoStartStore
{
    string? Read();
    void Write(string command);
    void Remove();
}
