/*
 * Load fills Clips in denomination-table order and leaves a slot null, with a line in the caller's
 * problem list, for each file it cannot use. Release destroys and clears every slot. Playback
 * finds the clip by token amount, and either play method does nothing when the clip or its audio
 * source is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using UnityEngine;
using MelvoDex.Gui;
using Object = UnityEngine.Object;

namespace MelvoDex.TokenCoins;

// A token coin's pickup chime, one per denomination, loaded from a 16-bit PCM WAV: played on the
// HUD's UI audio for the picker, or from a player's item audio.
internal static class TokenCoinSound
{
	private const float PickerVolume = 0.85f;

	private static readonly AudioClip[] Clips = new AudioClip[TokenCoinRules.Denominations.Length];

	internal static void Load(string assetFolder, List<string> problems)
	{
		for (var i = 0; i < Clips.Length; i++)
			Clips[i] = LoadWav(TokenCoinRules.Denominations[i].Id + "_pickup.wav", assetFolder, problems);
	}

	internal static void Release()
	{
		for (var i = 0; i < Clips.Length; i++)
		{
			if (Clips[i] != null) Object.Destroy(Clips[i]);
			Clips[i] = null;
		}
	}

	internal static void PlayForPicker(int tokens)
	{
		var hud = HUDManager.Instance;
		var clip = ClipFor(tokens);
		// An amount that matches no denomination, such as 2, finds no clip and plays nothing.
		if (clip != null && hud != null && hud.UIAudio != null) hud.UIAudio.PlayOneShot(clip, PickerVolume);
	}

	internal static void PlayAt(PlayerControllerB picker, string denominationId)
	{
		// An unknown id falls back to the first denomination's chime rather than staying silent.
		var clip = ClipFor(TokenCoinRules.TryGet(denominationId, out var denomination)
			? denomination.Tokens
			: TokenCoinRules.Denominations[0].Tokens);
		// The chime plays at the source's own volume, unlike the picker's 0.85.
		if (clip != null && picker != null && picker.itemAudio != null) picker.itemAudio.PlayOneShot(clip);
	}

	private static AudioClip ClipFor(int tokens)
	{
		for (var i = 0; i < Clips.Length; i++)
			if (TokenCoinRules.Denominations[i].Tokens == tokens)
				return Clips[i];
		return null;
	}

	private static AudioClip LoadWav(string fileName, string assetFolder, List<string> problems)
	{
		var path = UpgradeIconLoader.FindAssetPath(fileName, new[] { assetFolder });
		if (path == null)
		{
			problems.Add(fileName + " not found");
			return null;
		}

		AudioClip clip = null;
		try
		{
			var bytes = File.ReadAllBytes(path);
			if (!TryFindPcm16(bytes, out var channels, out var sampleRate, out var dataOffset, out var dataLength))
			{
				problems.Add(fileName + " is not a 16-bit PCM WAV");
				return null;
			}

			// Each sample takes two bytes, so an odd trailing byte is dropped.
			var sampleCount = dataLength / 2;
			var samples = new float[sampleCount];
			for (var i = 0; i < sampleCount; i++)
				samples[i] = BitConverter.ToInt16(bytes, dataOffset + i * 2) / 32768f;
			// The length is given in frames: 8000 data bytes in stereo give 4000 samples and 2000
			// frames.
			clip = AudioClip.Create("ZENRIRIX_" + Path.GetFileNameWithoutExtension(fileName), sampleCount / channels,
				channels, sampleRate, false);
			clip.SetData(samples, 0);
			clip.hideFlags = HideFlags.HideAndDontSave;
			return clip;
		}
		catch (Exception ex)
		{
			// A clip created before SetData threw is destroyed rather than left behind.
			if (clip != null) Object.Destroy(clip);
			problems.Add(fileName + " could not be read (" + ex.Message + ")");
			return null;
		}
	}

	/// <summary>Walks the RIFF chunk list for a PCM fmt chunk and the data chunk.</summary>
	private static bool TryFindPcm16(byte[] bytes, out int channels, out int sampleRate, out int dataOffset,
		out int dataLength)
	{
		channels = sampleRate = dataOffset = dataLength = 0;
		// The buffer must start with the RIFF header and the WAVE form type; the chunk list begins
		// at byte 12.
		if (bytes.Length < 12 || !Tag(bytes, 0, "RIFF") || !Tag(bytes, 8, "WAVE")) return false;
		var pcm = false;
		var offset = 12;
		while (offset + 8 <= bytes.Length)
		{
			var size = BitConverter.ToInt32(bytes, offset + 4);
			var body = offset + 8;
			// A negative or oversized chunk length fails the parse instead of reading past the
			// buffer.
			if (size < 0 || size > bytes.Length - body) return false;
			if (Tag(bytes, offset, "fmt ") && size >= 16)
			{
				channels = BitConverter.ToInt16(bytes, body + 2);
				sampleRate = BitConverter.ToInt32(bytes, body + 4);
				// PCM requires format tag 1 at the start of the fmt body and 16 bits per sample at
				// offset 14.
				pcm = BitConverter.ToInt16(bytes, body) == 1 && BitConverter.ToInt16(bytes, body + 14) == 16;
			}
			else if (Tag(bytes, offset, "data"))
			{
				// If several data chunks appear, the last one wins.
				dataOffset = body;
				dataLength = size;
			}

			// Chunks are word-aligned: an odd body carries a pad byte before the next tag.
			offset = body + size + (size & 1);
		}

		// At least one full frame is required, for example 4 data bytes in stereo.
		return pcm && channels > 0 && sampleRate > 0 && dataLength >= 2 * channels;
	}

	private static bool Tag(byte[] bytes, int at, string tag)
	{
		return bytes[at] == tag[0] && bytes[at + 1] == tag[1] && bytes[at + 2] == tag[2] && bytes[at + 3] == tag[3];
	}
}
