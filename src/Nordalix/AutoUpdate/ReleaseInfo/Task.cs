using System;
using System.Runtime.Serialization;

namespace Nordalix.AutoUpdate.ReleaseInfo {

    /// <summary>
    /// Describes a release task.
    /// </summary>
    [DataContract]
    public class Task {
        /// <summary>
        /// Type of task as represented in incoming JSON.
        /// </summary>
        /// <remarks>
        /// This property is also available as the more manageable Type
        /// property of Task.TaskType, though the enum can not be easily
        /// serialized to JSON, which is a requirement.
        /// </remarks>
        [DataMember(Name = "type")]
        public string TypeAsString { get; set; }

        /// <summary>
        /// In-memory representation of the release task, can change values
        /// made in JSON without changing the documented API.
        /// </summary>
        public TaskType Type {
            get
            {
                return (TaskType)Enum.Parse(typeof(TaskType), TypeAsString.Substring(0,1).ToUpper() + TypeAsString.Substring(1));
            }
        }

        /// <summary>
        /// Task description (no meaningful length limits).
        /// </summary>
        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// Task category,
        /// </summary>
        [DataMember(Name = "category")]
        public string Category { get; set; }

        /// <summary>
        /// Release task description. Optional, but will dictate if a task
        /// can be expanded with a long description or not.
        ///
        /// Note that editor UIs can limit the length of the description.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Task types, as defined in API docs.
        /// </summary>
        /// <remarks>
        /// In practice, only Bug and Feature....
        /// </remarks>
        public enum TaskType {
            Feature,
            Bug
        }
    }
}
