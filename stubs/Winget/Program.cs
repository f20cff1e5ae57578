// A stand-in for winget's command line: `--version`, `show` and `upgrade`, on the same state file as its
// API (see State.cs). Any other command exits non-zero.
using Microsoft.Management.Deployment;

const int NotFound = unchecked((int)0x8A150014);
var state = StubState.Load();
if (args is ["--version"])
{
    Console.WriteLine("v" + state.Version);
    return 0;
}

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
// Only --id finds a package here; winget also takes a query argument.
var package = Option("--id") is { } id ? state.Find(Option("--source"), id) : null;
switch (args.FirstOrDefault())
{
    case "show":
        if (package == null) break;
        Console.WriteLine($"Found {package.Name} [{package.Id}]");
        Console.WriteLine("Version: " + (Option("--version") ?? StubState.Newest(package)));
        Console.WriteLine("Publisher: " + package.Publisher);
        Console.WriteLine("Homepage: " + package.Homepage);
        Console.WriteLine("Release Notes Url: " + package.ReleaseNotesUrl);
        Console.WriteLine("Installer:");
        Console.WriteLine("  Installer Type: " + package.InstallerType);
        Console.WriteLine("  Installer Url: " + package.InstallerUrl);
        return 0;
    case "upgrade":
        var installed = state.Installed.FirstOrDefault(i => package != null && i.PackageId == package.Id);
        if (package == null || installed == null) break;
        var version = Option("--version") ?? StubState.Newest(package);
        Console.WriteLine($"Found {package.Name} [{package.Id}] Version {version}");
        // Nothing is downloaded and the bar is always full, unlike winget, which fetches the
        // installer from this URL first.
        Console.WriteLine("Downloading " + package.InstallerUrl);
        Console.WriteLine("  ██████████████████████████████  100%");
        Console.WriteLine("Starting package install...");
        if (state.Apply(package, version, installed.LocalId) is { } failure)
        {
            Console.WriteLine("Installer failed with exit code: " + failure.InstallerCode);
            return failure.Code;
        }
        Console.WriteLine("Successfully installed");
        return 0;
    default:
        Console.Error.WriteLine("Unrecognized command: " + string.Join(' ', args));
        return 1;
}
Console.WriteLine("No package found matching input criteria.");
return NotFound;
