using System;

namespace CyteZa.Launcher.Core.Interfaces;

/// <summary>
/// Log de diagnóstico do launcher: uma linha por evento, com o componente que a emitiu.
/// </summary>
public interface ILabLogger
{
    void Info(string component, string message);
    void Warn(string component, string message);
    void Error(string component, string message, Exception? ex = null);
}
