using System;

namespace Melbenex.Tama.Vmid5
{
	/// <summary>
	/// Decorates a Tama Task.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
	public sealed class TamaTaskAttribute : Attribute
	{
		/// <summary>
		/// Creates an instance of the <see cref="TamaTaskAttribute"/>.
		/// </summary>
		/// <param name="task">The Tama Task</param>
		public TamaTaskAttribute(Task task) {
			// Set once here and exposed read-only, so the task chosen for a method cannot change
			// after the attribute is created.
			Task = task;
		}

		/// <summary>
		/// The task.
		/// </summary>
		public Task Task { get; }
	}
}
