using BepInEx;

namespace ElvoNia
{
    /// <summary>
    /// The plug-in that the loader creates: it binds the settings, mounts the patches, and runs the
    /// per-frame logic of both parts.
    /// </summary>
    [BepInPlugin("com.obbenor.elvonia", "ElvoNia", "1.0.2")]
    public class ElvoNiaPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Skill control reads MithrixAim.Enabled, which MithrixAim.Init binds, so aim goes first.
            MithrixAim.Init(Config, Logger);
            MithrixSkillControl.Init(Config, Logger);
        }

        private void FixedUpdate()
        {
            MithrixAim.Tick();
            MithrixSkillControl.Tick();
        }
    }
}
