using System;

namespace Autodesk.Buzzsaw.BzLocation
{
  /// <summary>
  /// An error to show the user, named by the string resources of its caption and text.
  /// </summary>
  class BzLocException : Exception
  {
    private string _captionResourceName;
    private string _textResourceName;

    public BzLocException(string captionResourceName, string textResourceName, Exception inner)
      : base(API.GetResourceString(textResourceName), inner)
    {
      _captionResourceName = captionResourceName;
      _textResourceName = textResourceName;
    }

    public string CaptionResourceName
    {
      get
      {
        return _captionResourceName;
      }
    }

    public string TextResourceName
    {
      get
      {
        return _textResourceName;
      }
    }
  }
}
