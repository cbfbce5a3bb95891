/*
 * Turns a dotted version text into up to four integer parts while keeping the text as given for
 * display, and pairs a root certificate hash's thumbprint with its name; both types are fixed once
 * constructed.
 */
using System;

namespace Intel.Management.PSModule.Amt
{
    /// <summary>
    /// A firmware component's dotted version, readable as its parts and shown as its text.
    /// </summary>
    public class MeVersionInfo
    {
        private string _text;
        private int[] _parts;

        #region Constructor
        public MeVersionInfo(string version)
        {
            _text = version;
            // Always four slots, so Major to Build never index out of range; parts the text lacks
            // stay 0, as "11.8.50" gives 11, 8, 50, 0.
            _parts = new int[4];
            string[] parts = version.Split('.');
            // Parts past the fourth are ignored.
            for (int i = 0; i < parts.Length && i < _parts.Length; i++)
            {
                // A part that is not a number reads as 0, so "11.x" gives Minor 0.
                Int32.TryParse(parts[i], out _parts[i]);
            }
        }
        #endregion

        public int Major
        {
            get { return _parts[0]; }
        }

        public int Minor
        {
            get { return _parts[1]; }
        }

        public int Hotfix
        {
            get { return _parts[2]; }
        }

        public int Build
        {
            get { return _parts[3]; }
        }

        public override string ToString()
        {
            // The text as passed in, not rebuilt from the parsed parts.
            return _text;
        }
    }

    /// <summary>
    /// A root certificate hash held by the firmware: its thumbprint and name.
    /// </summary>
    public class HashItem
    {
        private string _thumbprint;
        private string _name;

        #region Constructor
        public HashItem(string thumbprint, string name)
        {
            _thumbprint = thumbprint;
            _name = name;
        }
        #endregion

        public string Thumbprint
        {
            get { return _thumbprint; }
        }

        public string Name
        {
            get { return _name; }
        }
    }
}
