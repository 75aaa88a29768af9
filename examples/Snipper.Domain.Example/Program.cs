// Calls Snipper.Domain as the screenshot program would: cache purge at start, edition state,
// a screenshot in the cache, annotation edits with undo and redo, and the blur downscale ladder.
using Snipper.Domain.Models;
using Snipper.Domain.Services;
using Snipper.Domain.Services.Actions;

// The image path, width and height are required; a fourth argument, if present, is taken as the
// licence key.
if (args.Length < 3 || !int.TryParse(args[1], out var width) || !int.TryParse(args[2], out var height))
{
    Console.Error.WriteLine("usage: Snipper.Domain.Example IMAGE WIDTH HEIGHT [LICENCE_KEY]");
    return 1;
}

try
{
    // Runs before this process writes any screenshot, so only cache files left by earlier runs
    // count as orphans.
    Console.WriteLine($"Purged {Screenshot.PurgeOrphanedCache()} orphaned cache file(s)");

    var license = new LicenseManager();
    if (args.Length > 3)
    {
        if (new LicenseValidator().TryValidateLicenseKey(args[3], out var info))
        {
            // A true result always comes with non-null info, so the null-forgiving operator holds
            // here.
            license.SetLicense(info!);
        }
        else
        {
            Console.WriteLine("Licence key refused");
        }
    }

    Console.WriteLine($"Edition: {license.LicenseStatusText}, max stored screenshots: {license.MaxStoredScreenshots}");

    var screenshot = new Screenshot(Path.GetFileNameWithoutExtension(args[0]), File.ReadAllBytes(args[0]));
    Console.WriteLine($"Screenshot '{screenshot.Name}' cached in {Screenshot.CacheDirectory}, {screenshot.BaseImage.Length} bytes");

    var undo = new UndoService();
    // Record does not execute the action, so each edit is executed first and then recorded.
    void Apply(Snipper.Domain.Interfaces.IUndoableAction action)
    {
        action.Execute();
        undo.Record(action);
        Print(action.Description);
    }

    void Print(string step)
    {
        var annotations = screenshot.Annotations.Select(a => $"{a.GetType().Name} at ({a.X}, {a.Y}) size {a.Width}x{a.Height}");
        Console.WriteLine($"{step}: [{string.Join("; ", annotations)}]");
    }

    var box = new ShapeAnnotation(ShapeType.Box, 10, 10, 110, 60, "#FF0000", "Transparent", 4);
    Apply(new AddAnnotationAction(box, screenshot.Annotations));
    box.X += 25;
    box.Y += 15;
    // The box already holds its new position; the action gets the values from before the move (10,
    // 10), which undo restores.
    Apply(new MoveAnnotationAction(box, 10, 10, box.Width, box.Height, box.EndX, box.EndY));
    if (license.IsPrivacyBlurEnabled)
    {
        Apply(new AddAnnotationAction(new BlurAnnotation(0, 0, 50, 20), screenshot.Annotations));
    }
    else
    {
        Console.WriteLine("Privacy blur needs Pro");
    }

    // Undoes the last applied action: the blur when Pro is active, otherwise the move.
    undo.Undo();
    Print("Undo");
    undo.Redo();
    Print("Redo");

    var strength = new BlurAnnotation(0, 0, 0, 0).BlurStrength;
    var ladder = BlurStrengthCalculator.GetDownscaleLadder(width, height, strength);
    Console.WriteLine($"Blur ladder at strength {strength}: {string.Join(" -> ", ladder.Select(s => $"{s.Width}x{s.Height}"))}");

    // Deletes the cached bytes, after which IsDataAvailable is false.
    screenshot.Cleanup();
    Console.WriteLine($"After cleanup, data available: {screenshot.IsDataAvailable}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
