/*
 * Turns a unit's capability frames into flags for modes, fan speeds, swing, extras and the
 * target-temperature range. A caller creates one instance, passes the first frame to parse, and
 * passes a follow-up frame while more is set; parse walks the records and hands each non-empty one
 * to features, which sets flags for the ids it knows. Until a frame is answered the fields keep
 * assumed defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
	// ══════════════════════════════════════════════════════════════════
	//  MideaCapabilities — what one unit reports it supports, parsed
	//  from its capability frames (0xB5).
	// ══════════════════════════════════════════════════════════════════
	public class MideaCapabilities
	{
		/// <summary>
		/// Set by the first frame passing the header check, so defaults are cleared only once.
		/// </summary>
		public bool answered;
		/// <summary>
		/// True when the last parsed frame signals a follow-up; add uses it to request the second
		/// frame.
		/// </summary>
		public bool more;

		public bool auto = true;
		public bool cool = true;
		public bool dry = true;
		public bool heat = true;

		public bool fanAuto = true;
		public bool fanSilent;
		public bool fanLow = true;
		public bool fanMedium = true;
		public bool fanHigh = true;
		/// <summary>
		/// Set when a fan-speed record appears in any frame.
		/// </summary>
		public bool fanFound;

		public bool swingVertical = true;
		public bool swingHorizontal;

		public bool eco;
		public bool turbo;
		public bool freeze;
		public bool display;

		/// <summary>
		/// Assumed range until a 0x225 record reports non-zero limits.
		/// </summary>
		public double min = 16;
		public double max = 30;

		// ------------------------------------------------ capabilities frame (0xB5)

		// [B5][count] then count × [id-lo][id-hi][len][value...]; a non-zero
		// byte before the last one marks that a further frame follows.
		public void parse(byte[] p)
		{
			// The first answered frame clears the assumed defaults; later
			// frames only add to what has been reported.
			if (p == null || p.Length < 2 || p[0] != 0xB5)
				return;
			if (!answered)
			{
				answered = true;
				auto = cool = dry = heat = false;
				swingVertical = false;
			}
			byte count = p[1];
			int i = 2;
			// Stops after count records or when fewer than 3 header bytes remain; a record whose
			// length runs past the end also ends the loop.
			for (int n = 0; n < count && p.Length - i >= 3; n++)
			{
				// The id is little-endian: bytes 0x14 then 0x02 give 0x214.
				int id = p[i] | (p[i + 1] << 8);
				byte len = p[i + 2];
				if (p.Length - i - 3 < len)
					break;
				// Only the first value byte is passed as value; empty records are skipped but
				// still advance i.
				int v = (len > 0 ? p[i + 3] : -1);
				if (len > 0)
					features(id, v, p, i + 3, len);
				i += 3 + len;
			}
			// Needs more than one byte left after the last record read, and then tests the frame's
			// second-to-last byte.
			more = (p.Length - i > 1 && p[p.Length - 2] != 0);
		}

		private void features(int id, int value, byte[] d, int o, int len)
		{
			switch (id)
			{
				case 0x214:     // operation mode
					heat = (new int[] { 1, 2, 4, 6, 7, 9, 10, 11, 12, 13 }.Contains(value));
					cool = (new int[] { 0, 1, 3, 4, 5, 6, 7, 8, 9, 11, 13, 14, 15 }.Contains(value));
					dry = (new int[] { 0, 1, 5, 6, 9, 11, 13, 14, 15 }.Contains(value));
					auto = (new int[] { 0, 1, 2, 7, 8, 9, 13, 14 }.Contains(value));
					break;
				case 0x210:     // fan speed
					fanFound = true;
					fanSilent = (value == 6 || value == 9 || value == 1);
					fanLow = (new int[] { 3, 4, 5, 6, 7, 9 }.Contains(value) || value == 1);
					fanMedium = (new int[] { 5, 6, 7 }.Contains(value) || value == 1);
					fanHigh = (new int[] { 3, 4, 5, 6, 7, 9 }.Contains(value) || value == 1);
					fanAuto = (new int[] { 4, 5, 6, 9 }.Contains(value) || value == 1);
					break;
				case 0x215:     // swing horizontal/vertical
					swingHorizontal = value == 1 || value == 3;
					swingVertical = value == 0 || value == 1;
					break;
				case 0x212:     // eco
					eco = (value == 1 || value == 2);
					break;
				case 0x21A:     // turbo
					// turbo is ORed, so once any record reports it, later records cannot clear it.
					turbo |= value == 0 || value == 1 || value == 3;
					break;
				case 0x213:     // freeze
					freeze = (value == 1);
					break;
				case 0x224:     // panel backlight availability
					display = (value == 1 || value == 2 || value == 100);
					break;
				case 0x225:     // target-temperature ranges, 3 × (min,max)
					if (len >= 6)
					{
						// Zero bytes are dropped, so min is the lowest and max the highest
						// non-zero limit; pairs (17,30), (0,0), (16,32) give 16–32.
						List<double> mn = new byte[] { d[o], d[o + 2], d[o + 4] }.Where(v => v > 0).Select(v => (double)v).ToList();
						List<double> mx = new byte[] { d[o + 1], d[o + 3], d[o + 5] }.Where(v => v > 0).Select(v => (double)v).ToList();
						if (mn.Count > 0)
							min = mn.Min();
						if (mx.Count > 0)
							max = mx.Max();
					}
					break;
			}
		}

		public override string ToString()
		{
			return ($"caps: answered={(answered ? "" : "n")} auto={(auto ? "Auto" : "")} cool={(cool ? "Cool" : "")} dry={(dry ? "Dry" : "")} heat={(heat ? "H" : "")} " +
				$"fanAuto={(fanAuto ? "Auto" : "")} fanSilent={(fanSilent ? "Silent" : "")} fanLow={(fanLow ? "Low" : "")} fanMedium={(fanMedium ? "Medium" : "")} fanHigh={(fanHigh ? "H" : "")} " +
				$"vSwingMode={(swingVertical ? "On" : "")} hSwingMode={(swingHorizontal ? "H" : "")} eco={(eco ? "On" : "")} turbo={(turbo ? "On" : "")} freeze={(freeze ? "On" : "")} display={(display ? "On" : "")} " +
				$"range={min:0}-{max:0}");
		}
	}
}
