/*
 * Keeps per-async-flow state in AsyncLocal slots: the active interaction boundary, an override
 * permit and a person-only flag. Use, Allow and RequirePerson each save the prior value and return
 * a Scope whose Dispose writes it back, so nested scopes restore their parent when disposed
 * innermost first.
 */
using System.Runtime.CompilerServices;

namespace RENDAREN.Cli;

public static class RendarenExecution {
  static readonly AsyncLocal<IUserInteraction> scoped = new();

  internal sealed class Scope : IDisposable {
    private Action leave;
    public Scope(Action leave) { this.leave = leave; }
    public void Dispose() => leave.Invoke();
  }

  /// <summary>
  /// Process-wide fallback shared by all flows; volatile so a swap by UseForProcess is seen by
  /// other threads.
  /// </summary>
  private static volatile IUserInteraction? process;

  /// <summary>The operation-scoped boundary, falling back to process UI.</summary>
  public static IUserInteraction Interaction
      => scoped.Value ?? process!;

  /// <summary>Replace the fallback UI for this process until it exits.</summary>
  public static void UseForProcess(IUserInteraction interaction) => process = interaction;

  /// <summary>
  /// A value set here flows into async work started inside the scope; a child's own changes do not
  /// flow back.
  /// </summary>
  public static IDisposable Use(IUserInteraction interaction) {
    var previous = scoped.Value;
    scoped.Value = interaction;
    return new Scope(() => scoped.Value = previous);
  }
}

public static class RendarenOverride
{
    static readonly AsyncLocal<OverridePermit?> permit = new();
    static readonly AsyncLocal<bool> personOnly = new();

    // Lexical scope; disposing a nested permit restores the parent.
    internal static OverridePermit? Current => permit.Value;
    internal static bool PersonOnly => personOnly.Value;

    public static IDisposable Allow(string code, string? target = null)
    {
        OverridePermit? previous = permit.Value;
        permit.Value = new OverridePermit(code, target);
        return new RendarenExecution.Scope(() => permit.Value = previous);
    }

    public static IDisposable RequirePerson()
    {
        bool previous = personOnly.Value;
        personOnly.Value = true;
        return new RendarenExecution.Scope(() => personOnly.Value = previous);
    }
}

internal sealed record OverridePermit(string Code, string? Target);
