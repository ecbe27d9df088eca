using System.Diagnostics;

namespace BRAVINO.Tests;

/// <summary>Two linked pseudo terminals made by socat: the serial cable between program and device.</summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;

    public PtyPair()
    {
        string folder = Directory.CreateTempSubdirectory("pty").FullName;
        DeviceEnd = Path.Combine(folder, "device");
        ProgramEnd = Path.Combine(folder, "program");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={DeviceEnd} pty,raw,echo=0,link={ProgramEnd}");
        for (int i = 0; i < 100 && !(File.Exists(DeviceEnd) && File.Exists(ProgramEnd)); i++) Thread.Sleep(50);
    }

    public string DeviceEnd { get; }
    public string ProgramEnd { get; }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
    }
}
