namespace Renvetor.Widgets.DataService
{
    /// <summary>
    /// User's assigned project data in specified day.
    /// </summary>
    public class PlannerAssignedProjectsModel
    {
        /// <summary>
        /// Planner project id.
        /// </summary>
        public int ProjectId { get; set; }

        /// <summary>
        /// Planner project name.
        /// </summary>
        public string ProjectName { get; set; } = string.Empty;

        /// <summary>
        /// Assigned hours.
        /// </summary>
        public decimal AssignedHours { get; set; }

        /// <summary>
        /// Spent hours.
        /// </summary>
        public decimal SpentHours { get; set; }
    }
}
