/*
 * Converts numbers and bytes to text: longs to and from digit strings in radixes 2 to 36, bytes to
 * a lowercase base-32 form, and bytes to and from URL-safe base64. UuidGenerator builds random
 * base-32 identifiers on top of ToBase32String and keeps one generator per thread.
 */
using System;
using System.Linq;
using System.Text;
using Port.Parse;

namespace Port
{
    public static class Encode {
	    internal const string DigitsLc = "0123456789abcdefghijklmnopqrstuvwxyz";
	    internal const string DigitsUc = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

	    /// <summary>
	    /// Digits are produced least significant first and written backwards from the end of a
	    /// 64-char buffer, which is enough for any long even in radix 2. For example, 255 in radix
	    /// 16 gives "ff". Math.Abs throws OverflowException for long.MinValue.
	    /// </summary>
	    internal static string DecimalToArbitrarySystem(long decimalNumber, int radix)
	    {
		    if ( radix < 2 || radix > DigitsLc.Length )
			    throw new ArgumentException("The radix must be >= 2 and <= " + DigitsLc.Length );
		    if ( decimalNumber == 0 )
			    return "0";

		    var index = 63;
		    var currentNumber = Math.Abs( decimalNumber );
		    var charArray = new char[64];
		    while ( currentNumber != 0 )
		    {
			    var remainder = (int)(currentNumber % radix);
			    charArray[index--] = DigitsLc[remainder];
			    currentNumber /= radix;
		    }

		    var result = new string( charArray, index + 1, 64 - index - 1 );
		    if ( decimalNumber < 0 )
		    {
			    result = "-" + result;
		    }

		    return result;
	    }

	    /// <summary>
	    /// The input is upper-cased first, so "1f" and "1F" both give 31 in radix 16 (1·16 + 15). A
	    /// '-' counts only as the first character, and any character outside 0-9 and A-Z throws.
	    /// </summary>
	    public static long ArbitraryToDecimalSystem(string number, int radix)
	    {
		    if ( radix < 2 || radix > DigitsUc.Length )
			    throw new ArgumentException("The radix must be >= 2 and <= " + DigitsUc.Length );
		    if(string.IsNullOrEmpty(number))
			    return 0;

		    number = number.ToUpperInvariant();


		    long result = 0;
		    long multiplier = 1;
		    for ( var i = number.Length - 1 ; i >= 0 ; i-- )
		    {
			    var c = number[i];
			    if ( i == 0 && c == '-' )
			    {
				    result = -result;
				    break;
			    }

			    var digit = DigitsUc.IndexOf(c);
			    if ( digit == -1 )
				    throw new ArgumentException("Invalid character in the arbitrary numeral system number", "number");

			    result += digit * multiplier;
			    multiplier *= radix;
		    }

		    return result;
	    }

	    /// <summary>
	    /// Emits one character per 5 bits, taking the low bits of each byte first and carrying its
	    /// leftover high bits into the next character, while outputBits tracks the current offset.
	    /// For the single byte 0xFF the result is "v7": the low 5 bits give 31 ('v') and the
	    /// remaining 3 bits give 7.
	    /// </summary>
	    public static string ToBase32String(byte[] bytes)
	    {
		    var sb = StringBuilderCache.Acquire(16);

		    byte b;
		    var i = 0;
		    var outputBits = 5;
		    while (i < bytes.Length) {
			    if (outputBits > 8) {
				    b = (byte) (bytes[i++] >> outputBits - 5);
				    if (i != bytes.Length)
					    b = (byte) ((byte) (bytes[i] << 16 - outputBits) >> 3 | b);
				    outputBits -= 3;
			    }
			    else if (outputBits == 8) {
				    b = (byte) (bytes[i++] >> 3);
				    outputBits -= 3;
			    }
			    else {
				    b = (byte) ((byte) (bytes[i] << 8 - outputBits) >> 3);
				    outputBits += 5;
			    }

			    sb.Append(DigitsLc[b]);
		    }
		    return StringBuilderCache.GetStringAndRelease(sb);
	    }

	    /// <summary>
	    /// Characters outside ASCII become '?' before encoding.
	    /// </summary>
	    public static string ToBase64ForUrlString(string input) {
		    return ToBase64ForUrlString(Encoding.ASCII.GetBytes(input));
	    }

	    public static string ToBase64ForUrlString(byte[] input) {
		    // Padding is dropped, and '+' and '/' become '-' and '_'.
		    var output = new StringBuilder(Convert.ToBase64String(input).TrimEnd('='));  //Remove padding
		    output.Replace('+', '-');
		    output.Replace('/', '_');
		    return output.ToString();
	    }

	    public static byte[] FromBase64ForUrlString(this string base64ForUrlInput) {
		    // Restores padding to a multiple of 4 before reversing the character swaps; for
		    // example, a 6-character input gets "==".
		    var padChars = (base64ForUrlInput.Length % 4) == 0 ? 0 : 4 - (base64ForUrlInput.Length % 4);
		    var result = new StringBuilder(base64ForUrlInput, base64ForUrlInput.Length + padChars);
		    result.Append(string.Empty.PadRight(padChars, '='));
		    result.Replace('-', '+');
		    result.Replace('_', '/');
		    return Convert.FromBase64String(result.ToString());
	    }
    }

    public class UuidGenerator
    {
        /// <summary>
        /// ThreadStatic gives each thread its own generator, so the buffer and random source are
        /// not shared between threads.
        /// </summary>
        [ThreadStatic]
        private static UuidGenerator CachedInstance;

        private byte[] _buffer;
        private System.Security.Cryptography.RNGCryptoServiceProvider _rng = new System.Security.Cryptography.RNGCryptoServiceProvider();

        public static string GetBase32(int numDigits)
        {
            if(CachedInstance == null)
            {
                CachedInstance = new UuidGenerator();
            }
            return CachedInstance.DoGetBase32(numDigits);
        }

        private UuidGenerator()
        {
        }

        private string DoGetBase32(int numChars)
        {
            // Reserves (5n+8)/8 bytes, which is more than the 5n bits that n characters need. For
            // 8 characters that is 6 bytes, whose encoding is then cut to 8 characters.
            var byteForChars = (numChars*8 - numChars*3 + 8) / 8;

            if (_buffer == null || _buffer.Length != byteForChars)
            {
                _buffer = new byte[byteForChars];
            }

            _rng.GetBytes(_buffer);
            var base64 = Encode.ToBase32String(_buffer);

            if (base64.Length > numChars)
            {
                return base64.Substring(0, numChars);
            }
            return base64;
        }
    }
}
