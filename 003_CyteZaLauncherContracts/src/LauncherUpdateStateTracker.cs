namespace CyteZa.Launcher.Contracts
{
}
