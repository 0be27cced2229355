using System.Collections.Generic;
using System.Reflection;
using MineRex.Core;
using MineRex.World;
using UnityEngine;

namespace MineRex.Host
{
    /// <summary>
    /// The player's built-in assets (Resources). The art is missing, so each asset is a blank
    /// placeholder: the sound library holds one silent clip per sound.
    /// </summary>
    public static class Assets
    {
        public static IDictionary<string, Object> Build() => new Dictionary<string, Object>
        {
            [Sfx.LibraryPath] = Filled(ScriptableObject.CreateInstance<SfxLibrary>()),
            ["Fonts/UiFont-ru"] = UiFont(),
            [NatureAmbienceConfig.ResourcePath] = Filled(ScriptableObject.CreateInstance<NatureAmbienceConfig>()),
            ["Nature/wind"] = AudioClip.Create("wind", 4410, 1, 44100, false),
            ["Nature/birds"] = AudioClip.Create("birds", 4410, 1, 44100, false),
            ["Nature/river"] = AudioClip.Create("river", 4410, 1, 44100, false),
            ["Nature/night"] = AudioClip.Create("night", 4410, 1, 44100, false),
            ["Nature/town"] = AudioClip.Create("town", 4410, 1, 44100, false),
            ["Music/menu"] = AudioClip.Create("menu", 44100, 1, 44100, false),
            ["Music/hub"] = AudioClip.Create("hub", 44100, 1, 44100, false),
            ["Engine/priora/idle"] = AudioClip.Create("idle", 44100, 1, 44100, false),
            ["Engine/priora/mid"] = AudioClip.Create("mid", 44100, 1, 44100, false),
            ["Engine/priora/high"] = AudioClip.Create("high", 44100, 1, 44100, false),
            ["Engine/priora/drift"] = AudioClip.Create("drift", 44100, 1, 44100, false),
            ["Engine/priora/first-gear"] = AudioClip.Create("first-gear", 88200, 1, 44100, false),
            ["Engine/priora/shift-up"] = AudioClip.Create("shift-up", 22050, 1, 44100, false),
        };

        /// <summary>The UI font: a blank font asset made from a blank font file, which IMGUI uses.</summary>
        static TMPro.TMP_FontAsset UiFont()
        {
            var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
            font.name = "UiFont-ru";
            font.sourceFontFile = new Font { name = "UiFont-ru" };
            return font;
        }

        /// <summary>Fills every clip list of an asset with one blank clip, as the asset file would fill them with sounds.</summary>
        static T Filled<T>(T asset) where T : Object
        {
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.FieldType == typeof(AudioClip[]))
                    field.SetValue(asset, new[] { AudioClip.Create(field.Name.TrimStart('_'), 4410, 1, 44100, false) });
            asset.name = typeof(T).Name;
            return asset;
        }
    }
}
