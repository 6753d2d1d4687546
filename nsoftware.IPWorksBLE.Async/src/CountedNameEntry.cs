/*
 * Declares a sealed BleException subtype that forwards a code and message unchanged.
 */
using System;
using System.Security;
using nsoftware.IPWorksBLE;
using nsoftware.IPWorksBLE.Async;

namespace nsoftware.IPWorksBLE.Async { 
/// <summary>
/// Adds no members, so callers must supply both values.
/// </summary>
sealed class CountedNameEntry : BleException
  { public CountedNameEntry(int code, String message) : base(code, message) {}
  }
}
