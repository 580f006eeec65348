/*
 * Defines prompt answers and button sets; answer values skip 8 and 9, so casting those integers
 * yields no named member.
 */
namespace RENDAREN.Cli;

/// <summary>Ответ пользователя на запрос.</summary>
public enum PromptAnswer {
  None = 0,
  OK = 1,
  Cancel = 2,
  Abort = 3,
  Retry = 4,
  Ignore = 5,
  Yes = 6,
  No = 7,
  TryAgain = 10,
  Continue = 11,
}

/// <summary>Набор кнопок запроса.</summary>
public enum PromptButtons {
  OK = 0,
  OKCancel = 1,
  AbortRetryIgnore = 2,
  YesNoCancel = 3,
  YesNo = 4,
  RetryCancel = 5,
  CancelTryContinue = 6,
}
