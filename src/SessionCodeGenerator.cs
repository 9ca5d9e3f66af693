/*
 * Builds a random numeric session code from a cryptographic random source, drawing the first digit
 * from 1 to 9 so the code never starts with zero.
 */
using System;
using System.Security.Cryptography;

namespace BraviNia.Shared
{
	public static class SessionCodeGenerator
	{
		public static string Generate(int digits = Constants.SessionCodeDigits)
		{
			if (digits < 4 || digits > 10)
			{
				throw new ArgumentOutOfRangeException(nameof(digits));
			}
			string leadingDigit = RandomNumberGenerator.GetInt32(1, 10).ToString();
			return leadingDigit + RandomNumberGenerator.GetString("0123456789", digits - 1);
		}
	}
}
