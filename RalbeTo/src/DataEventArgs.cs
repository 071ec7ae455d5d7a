/*
 * Carries a criteria object and an optional database transaction to handlers of data-layer events.
 * Both are fixed at construction and exposed read-only.
 */
using System;
using System.Data;

namespace RalbeTo
{
	/// <summary>
	/// Event arguments meant to be passed to event subscribers with information
	/// regarding the operation of the data layer.
	/// </summary>
	public class DataEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the criteria argument; it is exposed as Criteria.
		/// </summary>
		private object _key;
		private IDbTransaction _transaction;


		/// <summary>
		/// Creates a new instance of the <see cref="DataEventArgs"/> class.
		/// </summary>
		/// <param name="criteria">The criteria object to use.</param>
		/// <param name="transaction">An active database transaction object to use (if needed).</param>
		public DataEventArgs(object criteria, IDbTransaction transaction)
		{
			_key = criteria;
			// The one-argument constructor passes null here, so handlers must check Transaction
			// before enlisting commands in it.
			_transaction = transaction;
		}


		/// <summary>
		/// Creates a new instance of the <see cref="DataEventArgs"/> class.
		/// </summary>
		/// <param name="criteria">The criteria object to use.</param>
		public DataEventArgs(object criteria) : this(criteria, null)
		{
		}


		/// <summary>
		/// Gets the criteria object passed in the event.
		/// </summary>
		public object Criteria
		{
			get
			{
				return _key;
			}
		}

		/// <summary>
		/// Gets the database transaction passed in the event.
		/// </summary>
		public IDbTransaction Transaction
		{
			get
			{
				return _transaction;
			}
		}
	}
}
