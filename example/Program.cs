// The start: does the host's part. It starts the stand-in's hosted world, adds the plug-in as the
// BepInEx loader does, and runs frames.
using HearthSort;
using UnityEngine;

World.Start();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World.Run(0.5f);
