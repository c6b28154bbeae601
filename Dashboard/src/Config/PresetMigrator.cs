/*
 * Rewrites each .jalnera preset in a directory in place: the file is read into fresh tab view
 * models, Stewart geometry is regenerated unless the file already carries key 8, and a new map of
 * those sections plus key 8 replaces it. A per-file ok/FAIL log is written and printed.
 */
using Dashboard.ViewModels.Config;
using PeterO.Cbor;

namespace Dashboard.Config;

/// <summary>
/// Converts a user's legacy `.jalnera` presets into the schema-v8 format: the Stewart IK geometry is computed from
/// (L1..L4, orientation). The converted file is saved as `.jalnera`.
/// </summary>
public static class PresetMigrator
{
    public static int MigrateDirectory(string dir)
    {
        var log = new System.Text.StringBuilder();
        // A missing directory still writes a log to the working directory; this write is not
        // wrapped in try, so its failure reaches the caller.
        if (!System.IO.Directory.Exists(dir))
        {
            log.AppendLine("preset dir not found: " + dir);
            System.IO.File.WriteAllText("preset_migration.log", log.ToString());
            return 0;
        }
        int ok = 0, fail = 0;
        // An exception fails only that file; it is logged with full exception text and the loop
        // moves on.
        foreach (string f in System.IO.Directory.GetFiles(dir, "*.jalnera"))
        {
            try
            {
                MigrateFile(f);
                ok++;
                log.AppendLine("  ok    " + System.IO.Path.GetFileName(f));
            }
            catch (System.Exception e)
            {
                fail++;
                log.AppendLine("  FAIL  " + System.IO.Path.GetFileName(f) + ": " + e);
            }
        }
        log.AppendLine($"done: {ok} ok, {fail} failed");
        try
        {
            System.IO.File.WriteAllText("preset_migration.log", log.ToString());
        }
        catch
        {
        }
        // also next to the presets
        try
        {
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "_migration.log"), log.ToString());
        }
        catch
        {
        }
        System.Console.WriteLine(log.ToString());
        return ok;
    }

    public static void MigrateFile(string path)
    {
        var rig = new RigTabViewModel();
        var actuators = new ActuatorTabViewModel();
        rig.Actuators = actuators;
        var dynamics = new DynamicsTabViewModel();
        var network = new NetworkTabViewModel();
        var setup = new SetupTabViewModel();
        var file = WebConfigManager.Load(path);
        CBORObject obj = WebConfigCbor.ToCbor(file);
        // Rig and actuator values must be read before Apply, which uses the rig type, L1..L4 and
        // orientation and overwrites legs 0..5 with generated positions.
        RigConfigCbor.Read(obj, rig);
        ActuatorCbor.Read(obj, actuators);
        LegacyRigKinematics.Apply(obj, rig, actuators, legacy: false);
        DynamicsCbor.Read(obj, dynamics);
        NetworkCbor.Read(obj, network);
        SetupCbor.Read(obj, setup);
        // Starting from an empty map drops any key these five writers do not set.
        var newObj = CBORObject.NewMap();
        RigConfigCbor.Write(newObj, rig);
        ActuatorCbor.Write(newObj, actuators);
        DynamicsCbor.Write(newObj, dynamics);
        NetworkCbor.Write(newObj, network);
        SetupCbor.Write(newObj, setup);
        newObj.Set(8, 8);   // schema v8: later loads keep the converted geometry
        WebConfigManager.Save(path, WebConfigCbor.FromCbor(newObj));
    }
}
