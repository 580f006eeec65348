namespace RENDAREN.Cli;

/// <summary>Формат вывода команды.</summary>
public enum CliFormat {
  Text = 0,
  Json = 1,
}

/// <summary>Откуда поступает ввод.</summary>
public enum CliInputKind {
  None = 0,
  Console = 1,
  Stream = 2,
}
