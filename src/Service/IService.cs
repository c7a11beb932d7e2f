namespace RenneVik.Service;

/// <summary>
/// 本地服务标记：实现它的服务在本进程内注册时，客户端直接调用它
/// </summary>
public interface IService { }
