namespace MelsaRa.AppBuster.LibEngine.Dashboard;

/// <summary>
/// Declares no members; DashboardService implements it without adding any.
/// </summary>
public interface IDashboardService;

public class DashboardService : IDashboardService;
