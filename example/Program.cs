// The host's part and no more: BepInEx loads the plugin, the game spawns Railgunner, applies the Trigger skin and runs frames.
using System;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

Chainloader.LoadPlugin(typeof(TriggerRailgunner.Plugin));
GameObject prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerBody.prefab").WaitForCompletion();
GameObject body = UnityEngine.Object.Instantiate(prefab);
ModelSkinController skins = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
skins.ApplySkin(Array.FindIndex(skins.skins, skin => skin.name == "skinTriggerRailgunner"));
for (int frame = 0; frame < 5; frame++) Host.RunFrame(1f / 60f);
