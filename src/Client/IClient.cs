namespace RenneVik.Client;

/// <summary>
/// 客户端标记
/// </summary>
public interface IClient { }
