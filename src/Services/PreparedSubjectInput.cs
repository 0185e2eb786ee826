namespace LordaVik.Services;

/// <summary>已转换为模型输入格式的图片数据及其原始尺寸。</summary>
public sealed record PreparedSubjectInput(float[] Values, int ImageWidth, int ImageHeight);
