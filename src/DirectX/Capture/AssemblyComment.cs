using System;

namespace DirectX.Capture
{
  /// <summary>
  /// Define a specific Assembly Comment holding the author email
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly)]
  [System.Runtime.InteropServices.ComVisible(true)]
  public class AssemblyComment : Attribute
  {
    /// <summary>
    /// Stored exactly as given; the constructor does no null or format check, so CompanyEmail may
    /// return null or any string.
    /// </summary>
    private string _strCompanyEmail;

    /// <summary>
    /// Creates an AssemblyComment to hold company email address.
    /// </summary>
    public AssemblyComment(String email)
    {
      _strCompanyEmail = email;
    }

    /// <summary>
    /// Company email address for this library.
    /// </summary>
    public string CompanyEmail
    {
      // Read-only: only the constructor sets the value.
      get { return _strCompanyEmail; }
    }
  }
}
