/*
 * Defines in code a DataSet with a single CassiniApplications table of eleven typed columns, one
 * row per application. The table's two overrides make every new row a CassiniApplicationsRow, so
 * AddCassiniApplicationsRow can cast the result of NewRow and fill it by position. The
 * CassiniApplications property finds the table again by the name its constructor gives it.
 */
using System;
using System.Data;

namespace CassiniExplorer
{
	/// <summary>
	/// Typed DataSet the pages bind to: one CassiniApplications row per registered application.
	/// </summary>
	public class ApplicationsDataSet : DataSet
	{
		public ApplicationsDataSet()
		{
			Tables.Add(new CassiniApplicationsDataTable());
		}

		public CassiniApplicationsDataTable CassiniApplications
		{
			// The lookup relies on the table having been created with base("CassiniApplications");
			// a table under any other name would make this return null.
			get { return (CassiniApplicationsDataTable) Tables["CassiniApplications"]; }
		}

		public class CassiniApplicationsDataTable : DataTable
		{
			public CassiniApplicationsDataTable() : base("CassiniApplications")
			{
				Columns.Add("ApplicationID", typeof(string));
				Columns.Add("PhysicalPath", typeof(string));
				Columns.Add("Port", typeof(int));
				Columns.Add("IsRunning", typeof(bool));
				Columns.Add("FriendlyName", typeof(string));
				Columns.Add("Name", typeof(string));
				Columns.Add("Description", typeof(string));
				Columns.Add("Url", typeof(Uri));
				Columns.Add("LocalhostUrl", typeof(Uri));
				Columns.Add("DefaultDocument", typeof(string));
				Columns.Add("KeepRunning", typeof(bool));
			}

			public int Count
			{
				get { return Rows.Count; }
			}

			public CassiniApplicationsRow AddCassiniApplicationsRow(string applicationID, string physicalPath, int port, bool isRunning, string friendlyName, string name, string description, Uri url, Uri localhostUrl, string defaultDocument, bool keepRunning)
			{
				CassiniApplicationsRow row = (CassiniApplicationsRow) NewRow();
				// The values must follow the column order set in the constructor: port is the
				// third value and lands in the int Port column, and keepRunning is the eleventh.
				row.ItemArray = new object[] { applicationID, physicalPath, port, isRunning, friendlyName, name, description, url, localhostUrl, defaultDocument, keepRunning };
				Rows.Add(row);
				return row;
			}

			/// <summary>
			/// GetRowType and NewRowFromBuilder must agree; without NewRowFromBuilder, NewRow would
			/// build a plain DataRow and the cast in AddCassiniApplicationsRow would throw.
			/// </summary>
			protected override Type GetRowType()
			{
				return typeof(CassiniApplicationsRow);
			}

			protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
			{
				return new CassiniApplicationsRow(builder);
			}
		}

		public class CassiniApplicationsRow : DataRow
		{
			internal CassiniApplicationsRow(DataRowBuilder builder) : base(builder)
			{
			}

			public string ApplicationID
			{
				get { return (string) this["ApplicationID"]; }
			}
		}
	}
}
