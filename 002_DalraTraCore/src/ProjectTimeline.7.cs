namespace DalraTra.Core;

public sealed partial class ProjectTimeline
{
}
