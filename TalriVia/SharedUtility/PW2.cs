using System;
using System.Security.Cryptography;
using System.Text;

namespace TalriVia.SharedUtility
{
	/// <summary>
	/// A password that travels in a TAGLIST as a one-way digest (PW2) instead of clear text. The
	/// receiver compares it with the digest of the password it knows; nothing turns it back.
	/// </summary>
	public class PW2
	{
		public string Value;

		public PW2(string value) { Value = value; }

		/// <summary>The digest of a clear password, or the password itself when digest is false.</summary>
		public static string pw2(string clear, bool digest)
		{
			if (!digest)
				return clear;
			using (SHA256 sha = SHA256.Create())
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(clear)));
		}

		public override string ToString() { return Value; }
	}

	/// <summary>A stored password value of the PW3 kind, carried as it was given.</summary>
	public class PW3
	{
		public string Value;

		public PW3(string value) { Value = value; }

		public override string ToString() { return Value; }
	}
}
