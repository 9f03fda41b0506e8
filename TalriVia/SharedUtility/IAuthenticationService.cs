/*
 * Declares an authentication contract: Start with named parameters, Authenticate credentials
 * against a desired privilege with a context object, and Stop.
 */
using System;
using System.Collections.Generic;

namespace TalriVia.SharedUtility
{
  public interface IAuthenticationService
  {
    void Start(Dictionary<string, object> serviceParameters);
    bool Authenticate(Credentials userCredentials, String desiredPrivilege, object context);
    void Stop();
  }
}
