using System;

namespace Privobex.Ssh
{
    /// <summary>
    /// Represents the POSIX permission bits of a file or directory, such as 0755.
    /// </summary>
    [Serializable]
    public struct PosixFileMode
    {
        /// <summary>
        /// Initializes a new <see cref="PosixFileMode"/> instance.
        /// </summary>
        /// <param name="octalValue">The mode bits, for example 493 (octal 0755).</param>
        public PosixFileMode(int octalValue)
        {
            this.OctalValue = octalValue;
        }

        /// <summary>
        /// Gets the mode bits, for example 493 for octal 0755.
        /// </summary>
        public int OctalValue { get; }
        /// <summary>
        /// Gets the mode with its octal digits written as a decimal number, for example 755 for
        /// octal 0755; the counterpart of <see cref="FromDecimal"/>.
        /// </summary>
        public int DecimalValue
        {
            get { return System.Convert.ToInt32(System.Convert.ToString(this.OctalValue, 8)); }
        }

        /// <summary>
        /// Creates a mode from its octal digits written as a decimal number, the way a chmod
        /// argument is written: 755 gives octal 0755.
        /// </summary>
        /// <param name="value">The octal digits, for example 644.</param>
        /// <returns>The corresponding <see cref="PosixFileMode"/>.</returns>
        public static PosixFileMode FromDecimal(int value)
        {
            return new PosixFileMode(System.Convert.ToInt32(value.ToString(), 8));
        }
    }
}
