/*
 * Exception type that adds only a constructor taking a message.
 */
using System;

namespace TalriVia.SharedUtility {
	public class InvalidCredentialsException:Exception {
		public InvalidCredentialsException(string message) : base(message) { }
	}
}
