using System;
using System.Linq;
using LethalCompanyInputUtils.Api;
using MelvoDex.Example;
using MelvoDex.Gui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvoDex.Tests
{
    /// <summary>Opens a lobby with the plug-in loaded and drives the menu as the player would.</summary>
    internal static class MenuDriver
    {
        internal static void InLobby(string saveFile, Action body)
        {
            Host.Load();
            GameWorld.Start(saveFile: saveFile);
            try
            {
                EngineLoop.Tick();
                body();
            }
            finally
            {
                if (MenuController.IsOpen) MenuController.Close();
                Ticks(10);
                GameWorld.Stop();
            }
        }

        /// <summary>A key (or a full input path such as a gamepad button) goes down for one frame.</summary>
        internal static void Press(string key)
        {
            string path = key.StartsWith("<") ? key : "<Keyboard>/" + key;
            LcInputActions.PressPath(path);
            EngineLoop.Tick();
            LcInputActions.PressPath(path, false);
        }

        internal static void Ticks(int frames)
        {
            for (int i = 0; i < frames; i++) EngineLoop.Tick();
        }

        internal static Button ButtonNamed(string name) => UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.gameObject.name == name);

        internal static string Text(string name) => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.gameObject.name == name).text;
    }
}
