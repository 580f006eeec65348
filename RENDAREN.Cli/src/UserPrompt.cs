namespace RENDAREN.Cli;

/// <summary>Запрос на подтверждение краткого действия: текст, подпись и кнопки.</summary>
public sealed record UserPrompt(string Text, string Caption = "", PromptButtons Buttons = PromptButtons.OK);
