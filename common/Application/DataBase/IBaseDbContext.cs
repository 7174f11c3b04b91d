namespace Melnolio.Common.Application.DataBase;

/// <summary>
/// Marker of the back end's database contexts
/// </summary>
public interface IBaseDbContext;
