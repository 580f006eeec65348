using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace RENDAREN.Cli;

/// <summary>Строки CLI вызывающей культуры, с запасным вариантом на инвариантный стиль.</summary>
[GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[DebuggerNonUserCode]
internal class Strings {
  private static ResourceManager resourceMan;

  private static CultureInfo resourceCulture;

  internal Strings() {
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static ResourceManager ResourceManager {
    get {
      if (object.ReferenceEquals(resourceMan, null)) {
        var temp = new ResourceManager("RENDAREN.Cli.Strings", typeof(Strings).Assembly);
        resourceMan = temp;
      }
      return resourceMan;
    }
  }

  [EditorBrowsable(EditorBrowsableState.Advanced)]
  internal static CultureInfo Culture {
    get => resourceCulture;
    set => resourceCulture = value;
  }

  internal static string Force_NotLogged => ResourceManager.GetString("Force_NotLogged", resourceCulture);

  internal static string Assume_Answered => ResourceManager.GetString("Assume_Answered", resourceCulture);

  internal static string Code_HowToPass => ResourceManager.GetString("Code_HowToPass", resourceCulture);

  internal static string Code_NoneOnStdin => ResourceManager.GetString("Code_NoneOnStdin", resourceCulture);

  internal static string Code_Prompt => ResourceManager.GetString("Code_Prompt", resourceCulture);

  internal static string Console_Borrowed => ResourceManager.GetString("Console_Borrowed", resourceCulture);

  internal static string Force_Applied => ResourceManager.GetString("Force_Applied", resourceCulture);

  internal static string Help_Commands => ResourceManager.GetString("Help_Commands", resourceCulture);

  internal static string Help_Common => ResourceManager.GetString("Help_Common", resourceCulture);

  internal static string Help_OptionsWord => ResourceManager.GetString("Help_OptionsWord", resourceCulture);

  internal static string Help_Usage => ResourceManager.GetString("Help_Usage", resourceCulture);

  internal static string Output_Exists => ResourceManager.GetString("Output_Exists", resourceCulture);

  internal static string Prompt_Abort => ResourceManager.GetString("Prompt_Abort", resourceCulture);

  internal static string Prompt_Cancel => ResourceManager.GetString("Prompt_Cancel", resourceCulture);

  internal static string Prompt_Continue => ResourceManager.GetString("Prompt_Continue", resourceCulture);

  internal static string Prompt_Ignore => ResourceManager.GetString("Prompt_Ignore", resourceCulture);

  internal static string Prompt_Invalid => ResourceManager.GetString("Prompt_Invalid", resourceCulture);

  internal static string Prompt_No => ResourceManager.GetString("Prompt_No", resourceCulture);

  internal static string Prompt_NoAnswer => ResourceManager.GetString("Prompt_NoAnswer", resourceCulture);

  internal static string Prompt_OK => ResourceManager.GetString("Prompt_OK", resourceCulture);

  internal static string Prompt_Retry => ResourceManager.GetString("Prompt_Retry", resourceCulture);

  internal static string Prompt_TryAgain => ResourceManager.GetString("Prompt_TryAgain", resourceCulture);

  internal static string Prompt_Yes => ResourceManager.GetString("Prompt_Yes", resourceCulture);

  internal static string Run_Cancelled => ResourceManager.GetString("Run_Cancelled", resourceCulture);

  internal static string Run_Denied => ResourceManager.GetString("Run_Denied", resourceCulture);

  internal static string Run_TimedOut => ResourceManager.GetString("Run_TimedOut", resourceCulture);

  internal static string Usage_BadCode => ResourceManager.GetString("Usage_BadCode", resourceCulture);

  internal static string Usage_BadFormat => ResourceManager.GetString("Usage_BadFormat", resourceCulture);

  internal static string Usage_BadNumber => ResourceManager.GetString("Usage_BadNumber", resourceCulture);

  internal static string Usage_BadSeconds => ResourceManager.GetString("Usage_BadSeconds", resourceCulture);

  internal static string Usage_Conflict => ResourceManager.GetString("Usage_Conflict", resourceCulture);

  internal static string Usage_MissingValue => ResourceManager.GetString("Usage_MissingValue", resourceCulture);

  internal static string Usage_NoValue => ResourceManager.GetString("Usage_NoValue", resourceCulture);

  internal static string Usage_Repeated => ResourceManager.GetString("Usage_Repeated", resourceCulture);

  internal static string Usage_TooManyArguments => ResourceManager.GetString("Usage_TooManyArguments", resourceCulture);

  internal static string Usage_UnknownCommand => ResourceManager.GetString("Usage_UnknownCommand", resourceCulture);

  internal static string Usage_UnknownOption => ResourceManager.GetString("Usage_UnknownOption", resourceCulture);
}
