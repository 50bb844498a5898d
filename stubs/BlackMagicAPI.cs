// Stand-in for BlackMagicAPI, the mod library that adds spells to the game: the spell's data and logic, the
// registry that keeps what was registered for the host to cast, and the texture helpers, which size a
// Texture2D from its PNG header.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BlackMagicAPI.Enums;
using BlackMagicAPI.Modules.Spells;
using UnityEngine;

namespace BlackMagicAPI.Enums
{
    public enum SpellType
    {
        Page,
        Fire,
        Resource
    }
}

namespace BlackMagicAPI.Interfaces
{
    public interface ISpell
    {
    }
}

namespace BlackMagicAPI.Modules.Spells
{
    public abstract class SpellData
    {
        public abstract SpellType SpellType { get; }
        public abstract string Name { get; }
        public abstract float Cooldown { get; }
        public abstract Color GlowColor { get; }

        // A spell that names no texture of its own has none.
        public virtual Texture2D GetMainTexture()
        {
            return null;
        }

        public virtual Texture2D GetEmissionTexture()
        {
            return null;
        }
    }

    public abstract class SpellLogic : MonoBehaviour
    {
        public abstract void CastSpell(GameObject playerObj, PageController page, Vector3 spawnPos, Vector3 viewDirectionVector, int castingLevel);
    }
}

namespace BlackMagicAPI.Managers
{
    public static class BlackMagicManager
    {
        // A registered spell: its data, the textures read for its page, and the logic type a cast adds.
        public class RegisteredSpell
        {
            public SpellData Data;
            public Texture2D MainTexture;
            public Texture2D EmissionTexture;
            public Type LogicType;
        }

        public static readonly List<RegisteredSpell> Spells = new List<RegisteredSpell>();

        public static void RegisterSpell(BaseUnityPlugin plugin, Type spellDataType, Type spellLogicType)
        {
            SpellData data = (SpellData)Activator.CreateInstance(spellDataType, true);
            Spells.Add(new RegisteredSpell
            {
                Data = data,
                MainTexture = data.GetMainTexture(),
                EmissionTexture = data.GetEmissionTexture(),
                LogicType = spellLogicType
            });
        }
    }
}

namespace BlackMagicAPI.Helpers
{
    public static class Utils
    {
        public static Texture2D LoadTextureFromDisk(string filePath)
        {
            return File.Exists(filePath) ? FromPng(File.ReadAllBytes(filePath)) : null;
        }

        public static Texture2D LoadTextureFromResources(Assembly assembly, string resourceName)
        {
            using (Stream resource = assembly.GetManifestResourceStream(resourceName))
            {
                if (resource == null)
                    return null;
                using (MemoryStream png = new MemoryStream())
                {
                    resource.CopyTo(png);
                    return FromPng(png.ToArray());
                }
            }
        }

        // The PNG's IHDR chunk holds its width and height, big-endian, at bytes 16 and 20.
        private static Texture2D FromPng(byte[] png)
        {
            return new Texture2D(BigEndian(png, 16), BigEndian(png, 20));
        }

        private static int BigEndian(byte[] data, int at)
        {
            return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        }
    }
}
