namespace FenvaRix;

/// <summary>Ein Eintrag im Dienstnamen-Index der Website (<c>dienste/namen.json</c>).</summary>
public sealed record DienstEintrag(string Id, string Name, bool Gesperrt);
