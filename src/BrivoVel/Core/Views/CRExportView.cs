using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace BrivoVel.Core.Views
{

	/// <summary>
	/// Class CRExportView: Represents CR export view.
	/// </summary>
	/// <seealso cref="BrivoVel.Core.Views.LayoutMainView" />
    /// <remarks>
    /// Startup requirement 3.3.12. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
    /// </remarks>
	public class CRExportView : LayoutMainView
	{
		/// <summary>
		/// The cancel link.
		/// </summary>
		protected HtmlElement CancelLink;
		/// <summary>
		/// The export link.
		/// </summary>
		protected HtmlElement ExportLink;
		/// <summary>
		/// The providers.
		/// </summary>
		private List<Provider> Providers = new List<Provider>();
		/// <summary>
		/// The CRs.
		/// </summary>
		private List<CR> CRs = new List<CR>();

		/// <summary>
		/// Initializes a new instance of the <see cref="CRExportView" /> class.
		/// </summary>
		public CRExportView()
		{
			Id = 24;
			Name = CRExportName;
		}

		/// <summary>
		/// 04.2 Online change management to use on a day to day basis (Pass 2) App.9-Screen 10 (3.1.1)
		/// Gets the content.
		/// </summary>
		/// <returns>string</returns>
		public override string GetContent()
		{
			return PrepareContent(base.GetContent());
		}
		/// <summary>
		/// 04.2 Online change management to use on a day to day basis (Pass 2) 3.3.12.1 (3.1.2)
		/// Initializes this instance.
		/// </summary>
		public override void Init()
		{
			base.Init();
            // Tag chooses the format: "json" produces JSON and any other value produces XML, and
            // the same value becomes the file extension.
            HTMLView.Document.GetElementById("title").InnerText = (string)Tag == "json" ? "Export CR's to JSON" : "Export CR's to XML";
			
			CancelLink = HTMLView.Document.GetElementById("cancel");
			CancelLink.Click += new HtmlElementEventHandler(Cancel_Click);

			ExportLink = HTMLView.Document.GetElementById("export");
			ExportLink.Click += new HtmlElementEventHandler(Export_Click);

			HtmlElement statuses = HTMLView.Document.GetElementById("statuses");
			// Status options 3 and 9 match the IN (3,9) filter in LoadProviders and LoadCRs;
			// changing one means changing the others.
			AppendOption(statuses, View.ResourceManager.GetString("crStatus3"), "3", true);
			AppendOption(statuses, View.ResourceManager.GetString("crStatus9"), "9", true);

			if (LayoutView.LoggedUser.Role == UserRole.Admin)
			{
				// load Providers; if the load fails, nothing is exported and the list opens again
				if (!LoadProviders())
				{
					OnChangeView(CRListName);
					return;
				}

				HtmlElement providers = HTMLView.Document.GetElementById("providers");
				// The option value is the index into Providers, not the provider id, so
				// Export_Click maps the value back by index and Providers must not change between
				// Init and export.
				for (int i = 0; i < Providers.Count; i++)
				{
					AppendOption(providers, Providers[i].Name, i.ToString(), true);
				}
				HTMLView.Document.GetElementById("providers_row").Show();
			}
			else
			{
				// A non-admin only ever sees their own provider; LoadCRs needs it in Providers to
				// resolve each CR's provider.
				Providers.Add(LayoutView.LoggedUser.Provider);
			}

			// A failed load would export files with CRs missing, so the list opens again instead.
			if (!LoadCRs())
			{
				OnChangeView(CRListName);
			}
		}
		/// <summary>
		/// Releases this instance.
		/// </summary>
		public override void Release()
		{
			base.Release();

			CancelLink.Click -= new HtmlElementEventHandler(Cancel_Click);
			ExportLink.Click -= new HtmlElementEventHandler(Export_Click);
		}
		/// <summary>
		/// Handles the Click event of the Export control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="HtmlElementEventArgs" /> instance containing the event data.</param>
		private void Export_Click(object sender, HtmlElementEventArgs e)
		{
			bool isValid = true;
			List<int> statusIds = new List<int>();
			List<Provider> providers = new List<Provider>();

			// get all selected statuses
			foreach (HtmlElement option in HTMLView.Document.GetElementById("statuses").Children)
			{
				// This assumes every option returns "true" or "false" for the selected attribute;
				// any other text makes bool.Parse throw.
				if(bool.Parse(option.GetAttribute("selected")))
				{
					statusIds.Add(int.Parse(option.GetAttribute("value")));
				}
			}

			// validate selection
			HtmlElement statusesSelect = HTMLView.Document.GetElementById("statuses");
			HtmlElement errorElement = HTMLView.Document.GetElementById("statuses_error");
			if (statusIds.Count == 0)
			{
				statusesSelect.AddClass("is-invalid");
				errorElement.InnerText = View.ResourceManager.GetString("noSelectionMultipleError");
				isValid = false;
			}
			else
			{
				statusesSelect.RemoveClass("is-invalid");
			}

			if (LayoutView.LoggedUser.Role == UserRole.Admin)
			{
				// get all selected providers
				foreach (HtmlElement option in HTMLView.Document.GetElementById("providers").Children)
				{
					if (bool.Parse(option.GetAttribute("selected")))
					{
						// The value is parsed as an index into Providers, as set up in Init.
						providers.Add(Providers[int.Parse(option.GetAttribute("value"))]);
					}
				}
				// validate selection
				HtmlElement providersSelect = HTMLView.Document.GetElementById("providers");
				errorElement = HTMLView.Document.GetElementById("providers_error");
				if (providers.Count == 0)
				{
					providersSelect.AddClass("is-invalid");
					errorElement.InnerText = View.ResourceManager.GetString("noSelectionMultipleError");
					isValid = false;
				}
				else
				{
					providersSelect.RemoveClass("is-invalid");
				}
			}
			else
			{
				providers.Add(LayoutView.LoggedUser.Provider);
			}



			// Both validations run before this check so that all errors are shown at once.
			if (isValid)
			{

				
				string type = (string)Tag;
				FolderBrowserDialog dialog = new FolderBrowserDialog();
				if (dialog.ShowDialog() == DialogResult.OK)
				{
                    int writtenCount = 0;
					bool written = true;
					string fileName = string.Empty;

					foreach (Provider provider in providers)
					{
						written = false;
                        // The timestamp uses the 24-hour "HH", so for example 13:05:00 gives "130500"
                        // and 01:05:00 gives "010500".
                        fileName = dialog.SelectedPath + "\\" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        if (LayoutView.LoggedUser.Role == UserRole.Admin)
                        {
                            // Only admins get the provider name in the file name. All files in one
                            // export take DateTime.Now separately, so they may differ by a second.
                            fileName += "_" + provider.Name.Replace(" ", "_");
                        }
						fileName += "." + type;
						// A provider with no matching CRs still gets a file: an empty JSON array
						// or an empty CRs element.
						List<CR> filteredCRs = CRs.FindAll(x => statusIds.Contains((int)x.Status) && (x.Provider.Id == provider.Id));
						
						if (type == "json")
						{
							written = ExportToJson(fileName, filteredCRs);
						}
						else
						{
							written = ExportToXml(fileName, filteredCRs);
						}
						if (written)
						{
							writtenCount++;
						}
					}
					// The view closes only if every file was written; if any write fails, a single
					// error is shown and the files that were written stay on disk.
					if(writtenCount == providers.Count)
					{
						OnChangeView(CRListName);
					}
					else
					{
						MessageBox.Show(View.ResourceManager.GetString("writeToFileError"), View.ResourceManager.GetString("windowTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				dialog.Dispose();

			}
		}

		/// <summary>
		/// Handles the Click event of the Cancel control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="HtmlElementEventArgs" /> instance containing the event data.</param>
		private void Cancel_Click(object sender, HtmlElementEventArgs e)
		{
			OnChangeView(CRListName);
		}

		/// <summary>
		/// Loads the providers.
		/// </summary>
		/// <returns>bool - True if providers are loaded, otherwise false</returns>
		/// <remarks>
		/// Startup requirement 3.3.3.5 Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
		/// </remarks>
		private bool LoadProviders()
		{
			Providers.Clear();

			View.Connection.Open();
			try
			{
				using (var cmd = new SQLiteCommand(View.Connection))
				{
					// The join with cr and GROUP BY p.id keep only providers that have at least
					// one CR in status 3 or 9, listed once each and sorted by name. Deleted providers
					// are left out.
					cmd.CommandText = @"SELECT p.id, p.name, p.price FROM provider AS p INNER JOIN cr ON cr.provider_id = p.id WHERE p.status_id != @status_id AND cr.status_id IN (3,9) GROUP BY p.id ORDER BY p.name";
					// The provider status is bound as a parameter rather than written into the SQL,
					// unlike the CR status list.
					cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							Provider p = new Provider();
							p.Id = reader.GetInt32(0);
							p.Name = reader.GetString(1);
							p.Price = reader.GetDecimal(2);
							Providers.Add(p);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogFile.Write(ex);
				return false;
			}
			finally
			{
				View.Connection.Close();
			}

			return true;
		}
		/// <summary>
		/// Loads the CRs.
		/// </summary>
		/// <returns>bool - True if CRs are loaded, otherwise false</returns>
		/// <remarks>
		/// Startup requirement 3.3.4. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
		/// </remarks>
		private bool LoadCRs()
		{
			// For admins, LoadProviders must run first: each CR's provider is looked up in
			// Providers, and First throws if it is missing, which fails the whole load. So the
			// admin query leaves out deleted providers, as LoadProviders does.
			CRs.Clear();

			View.Connection.Open();
			try
			{
				using (var cmd = new SQLiteCommand(View.Connection))
				{
					if(LayoutView.LoggedUser.Role == UserRole.Admin)
                    {
						cmd.CommandText = @"SELECT cr.status_id, cr.provider_id, cr.number, cr.name, cr.description, cr.reason, cr.financial_sources, cr.risk, cr.man_days, cr.price, u.first_name, u.last_name, u.email, u.phone_number, uu.name FROM cr INNER JOIN user AS u ON u.id = cr.employee_id INNER JOIN unit AS uu ON uu.id = u.unit_id INNER JOIN provider AS p ON p.id = cr.provider_id WHERE p.status_id != @status_id AND cr.status_id IN (3,9) GROUP BY cr.id";
						cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
					} else
                    {
						cmd.CommandText = @"SELECT cr.status_id, cr.provider_id, cr.number, cr.name, cr.description, cr.reason, cr.financial_sources, cr.risk, cr.man_days, cr.price, u.first_name, u.last_name, u.email, u.phone_number, uu.name FROM cr INNER JOIN user AS u ON u.id = cr.employee_id INNER JOIN unit AS uu ON uu.id = u.unit_id WHERE cr.provider_id = @provider_id AND cr.status_id IN (3,9) GROUP BY cr.id";
						cmd.Parameters.AddWithValue("provider_id", LayoutView.LoggedUser.Provider.Id);
					}
					using (var reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							CR cr = new CR();
							cr.Status = (CRStatus)reader.GetInt32(0);
							// The lambda reads the current reader row each time it runs, so it
							// only gives the right value while this row is current.
							cr.Provider = Providers.First(x => x.Id == reader.GetInt32(1));
							cr.Number = reader.GetString(2);
							cr.Name = reader.GetString(3);
							cr.Description = reader.GetString(4);
							cr.Reason = reader.GetString(5);
							cr.FinancialSources = reader.GetString(6);
							cr.Risk = reader.GetString(7);
							// ManDays and Price may be NULL and then keep their defaults; GetRow
							// leaves them out when they are not above zero.
							if (!reader.IsDBNull(8))
							{
								cr.ManDays = reader.GetDecimal(8);
							}
							if (!reader.IsDBNull(9))
							{
								cr.Price = reader.GetDecimal(9);
							}
							cr.Employee = new User();
							cr.Employee.FirstName = reader.GetString(10);
							cr.Employee.LastName = reader.GetString(11);
							cr.Employee.Email = reader.GetString(12);
							cr.Employee.PhoneNumber = reader.GetString(13);
							cr.Employee.Unit = new Unit();
							cr.Employee.Unit.Name = reader.GetString(14);
							CRs.Add(cr);
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogFile.Write(ex);
				return false;
			}
			finally
			{
				View.Connection.Close();
			}

			return true;
		}
        /// <summary>
        /// Exports the CRs to json.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="crs">The CRs.</param>
        /// <returns>bool - True if save is complete, otherwise false</returns>
        /// <remarks>
        /// Startup requirement 3.3.12.3. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
        /// </remarks>
        private bool ExportToJson(string fileName, List<CR> crs)
        {
            try
            {
                List<string> lines = new List<string>();
                List<string> fields = new List<string>();
                List<string> employeeFields = new List<string>();
                foreach (CR cr in crs)
                {
                    // The fields and employeeFields lists are reused for every CR and cleared here,
                    // because their contents have already been joined into lines.
                    fields.Clear();
                    foreach (KeyValuePair<string, string> e in GetRow(cr))
                    {
                        fields.Add("\t\t" + PrepareJsonElement(e));
                    }

                    employeeFields.Clear();
                    foreach (KeyValuePair<string, string> e in GetEmployeeData(cr.Employee))
                    {
                        employeeFields.Add("\t\t\t" + PrepareJsonElement(e));
                    }
                    fields.Add("\t\t\"Employee\": {\r\n" + string.Join(",\r\n", employeeFields) + "\r\n\t\t}");
                    lines.Add(string.Join(",\r\n", fields));
                }
                
                // Objects are joined with a "}, {" separator, so n CRs produce n objects. With
                // zero CRs the output is "[]", an empty array.
                File.WriteAllText(fileName, lines.Count == 0 ? "[]" : "[\r\n\t{\r\n" + string.Join("\r\n\t}, {\r\n", lines) + "\r\n\t}\r\n]");
            }
            catch
            {
                return false;
            }

            return true;
        }
		/// <summary>
		/// Prepares the json element.
		/// </summary>
		/// <param name="pair">The pair.</param>
		/// <returns>string</returns>
		private string PrepareJsonElement(KeyValuePair<string, string> pair)
		{
			return PrepareJsonElement(pair.Key, pair.Value);
		}
		/// <summary>
		/// Prepares the json element.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="value">The value.</param>
		/// <returns>string</returns>
		private string PrepareJsonElement(string name, string value)
		{
			// The value is written as a JSON string with quotes, backslashes, tabs and other control
			// characters escaped; newlines in the long text fields are already handled in GetRow.
			return "\"" + name + "\": " + JsonConvert.ToString(value ?? string.Empty);
		}
        /// <summary>
        /// Exports the CRs to XML.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="crs">The CRs.</param>
        /// <returns>bool - True if save is complete, otherwise false</returns>
        /// <remarks>
        /// Startup requirement 3.3.12.2. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
        /// </remarks>
        private bool ExportToXml(string fileName, List<CR> crs)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                // NewLineOnAttributes has no visible effect here because the writer emits only
                // elements.
                settings.NewLineOnAttributes = true;
                using (XmlWriter writer = XmlWriter.Create(fileName, settings))
                {
                    writer.WriteStartElement("CRs");
                    foreach (CR cr in crs)
                    {
						writer.WriteStartElement("CR");
						foreach (KeyValuePair<string, string> pair in GetRow(cr))
						{
							writer.WriteStartElement(pair.Key);
							// WriteString escapes XML special characters. The key is used as an
							// element name, so GetRow keys must stay valid XML names.
							writer.WriteString(pair.Value);
							writer.WriteEndElement();
						}

						writer.WriteStartElement("Employee");
						foreach (KeyValuePair<string, string> pair in GetEmployeeData(cr.Employee))
                        {
							writer.WriteStartElement(pair.Key);
							writer.WriteString(pair.Value);
							writer.WriteEndElement();
                        }
						writer.WriteEndElement();

						writer.WriteEndElement();
					}
                    // Disposing the writer also flushes it, so the file is complete when the using
                    // block ends.
                    writer.WriteEndElement();

					writer.Flush();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the row.
        /// </summary>
        /// <param name="cr">The cr.</param>
        /// <returns>Dictionary&lt;System.String, System.String&gt;</returns>
        private Dictionary<string, string> GetRow(CR cr)
        {
			Dictionary<string, string> row = new Dictionary<string, string>();

			row.Add("Number", cr.Number);
			row.Add("Name", cr.Name);
			// Dictionary insertion order decides the field order in both JSON and XML output; Add
			// throws if a key is added twice.
			row.Add("Status", View.ResourceManager.GetString("crStatus" + (int)cr.Status));
			if (LayoutView.LoggedUser.Role == UserRole.Admin)
			{
				row.Add("Provider", cr.Provider.Name);
			}
			// Line breaks become the two-character text "\n" in both formats, so each value stays
			// on one line; "\r\n" is replaced before lone "\n" so it does not produce two markers.
			row.Add("DescriptionOfChange", cr.Description.Replace("\r\n", "\\n").Replace("\n", "\\n"));
			row.Add("BusinessCase", cr.Reason.Replace("\r\n", "\\n").Replace("\n", "\\n"));
			row.Add("FinancialSources", cr.FinancialSources.Replace("\r\n", "\\n").Replace("\n", "\\n"));
			row.Add("RelatedProductionErrors", cr.Risk.Replace("\r\n", "\\n").Replace("\n", "\\n"));
			if (cr.ManDays > 0)
			{
				row.Add("ManDays", ToNumber(cr.ManDays));
			}
			if (cr.Price > 0)
			{
				row.Add("Price", ToCurrency(cr.Price));
			}
			// Amount appears only when both ManDays and Price are positive; each of them is also
			// written only when above zero.
			if (cr.ManDays > 0 && cr.Price > 0)
			{
				row.Add("Amount", ToCurrency(cr.Amount));
			}
			return row;
		}

		/// <summary>
		/// Gets the employee data.
		/// </summary>
		/// <param name="employee">The employee.</param>
		/// <returns>Dictionary&lt;System.String, System.String&gt;</returns>
		private Dictionary<string, string> GetEmployeeData(User employee)
        {
			// These keys become JSON names and XML element names inside Employee; a null field
			// becomes an empty string in JSON.
			return new Dictionary<string, string>() 
			{
				{ "FirstName" , employee.FirstName},
				{ "LastName" , employee.LastName},
				{ "Email" , employee.Email},
				{ "PhoneNumber" , employee.PhoneNumber},
				{ "Unit" , employee.Unit.Name}
			};
        }
	}
}
