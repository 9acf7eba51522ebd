using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MelneTro
{
	/// <summary>
	/// Word-Dateien (.doc, .docx) lassen sich nur wandeln, wenn Word auf dem Rechner installiert ist –
	/// die bauen wir nicht nach, sondern reden mit dem vorhandenen.
	///
	/// Word antwortet nur dem Thread, der es angelegt hat. Darum gibt es hier einen einzigen
	/// STA-Thread, der alle Aufträge nacheinander abarbeitet. Antwortet Word nicht innerhalb des
	/// Zeitlimits, wird der Thread aufgegeben und das von uns gestartete Word beendet.
	/// </summary>
	public sealed class WordUmwandler : IDisposable
	{
		class Auftrag
		{
			public string Quelle;
			public string Ziel;
			public readonly ManualResetEventSlim Fertig = new ManualResetEventSlim();
			public Exception Fehler;
		}

		public static bool Vorhanden
		{
			// Only checks that the Word.Application ProgID is registered; no Word is started.
			get
			{
				// Without COM activation (Mono) the lookup throws instead of answering: no Word then.
				try { return Type.GetTypeFromProgID("Word.Application") != null; }
				catch (NotImplementedException) { return false; }
			}
		}

		BlockingCollection<Auftrag> warteschlange;
		Thread arbeiter;
		/// <summary>
		/// Volatile because the worker thread writes it and Abbrechen reads it on the calling
		/// thread.
		/// </summary>
		volatile int wordPid;
		DateTime wordStart;
		public static TimeSpan Zeitlimit = TimeSpan.FromSeconds(90);

		public void AlsPdf(string quelle, string ziel, Action zwischendurch)
		{
			if (arbeiter == null) Starten();

			var a = new Auftrag { Quelle = quelle, Ziel = ziel };
			warteschlange.Add(a);

			// The deadline starts when the job is queued, so it includes time spent waiting behind
			// earlier jobs.
			var bis = DateTime.UtcNow + Zeitlimit;
			// Waits in 150 ms slices so the callback keeps running while Word works.
			while (!a.Fertig.Wait(150))
			{
				if (zwischendurch != null) zwischendurch();
				if (DateTime.UtcNow > bis)
				{
					Abbrechen();
					throw new Hinweis("Word hat nicht reagiert. Bitte Word einmal von Hand öffnen, eventuelle Fragen beantworten und wieder schließen.");
				}
			}
			// Worker exceptions are rethrown here, wrapped, with the original as the inner
			// exception.
			if (a.Fehler != null) throw new AggregateException(a.Fehler);
		}

		void Starten()
		{
			// The worker gets its own queue reference, so an abandoned worker keeps it after
			// Abbrechen clears the field.
			var q = warteschlange = new BlockingCollection<Auftrag>();
			arbeiter = new Thread(delegate() { Arbeiten(q); }) { IsBackground = true, Name = "Word" };
			arbeiter.SetApartmentState(ApartmentState.STA);
			arbeiter.Start();
		}

		void Arbeiten(BlockingCollection<Auftrag> q)
		{
			dynamic app = null;
			try
			{
				foreach (var auftrag in q.GetConsumingEnumerable())
				{
					try
					{
						// Word is started on the first job and reused for the following ones.
						if (app == null) app = WordStarten();

						var doc = app.Documents.Open(
							FileName: auftrag.Quelle,
							ConfirmConversions: false,
							ReadOnly: true,
							AddToRecentFiles: false,
							PasswordDocument: "#belmeza#",
							Visible: false,
							NoEncodingDialog: true);

						try
						{
							doc.ExportAsFixedFormat(
								OutputFileName: auftrag.Ziel,
								ExportFormat: 17,          // wdExportFormatPDF
								OpenAfterExport: false);
						}
						finally
						{
							doc.Close(SaveChanges: 0);
						}
					}
					catch (Exception e)
					{
						auftrag.Fehler = e;
					}
					finally
					{
						// Set in finally so the waiting caller is released even when the job
						// fails.
						auftrag.Fertig.Set();
					}
				}
			}
			finally
			{
				if (app != null)
				{
					// Quits only when no documents are open, leaving a Word that still holds
					// documents running.
					try { if ((int)app.Documents.Count == 0) app.Quit(SaveChanges: 0); } catch { }
					try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app); } catch { }
				}
			}
		}

		HashSet<int> wordVorher = new HashSet<int>();

		object WordStarten()
		{
			var typ = Type.GetTypeFromProgID("Word.Application");
			if (typ == null) throw new Hinweis("Word ist auf diesem Rechner nicht installiert.");

			// Kein fremder Prozess bekommt den Stempel: paßt nur zu Winword, das wir gerade selbst geholt haben.
			wordVorher = new HashSet<int>(System.Diagnostics.Process.GetProcessesByName("WINWORD").Select(p => p.Id));
			wordStart = DateTime.Now;
			dynamic app = Activator.CreateInstance(typ);
			// Zero when no new WINWORD appeared; Abbrechen then falls back to the start time.
			wordPid = System.Diagnostics.Process.GetProcessesByName("WINWORD").Select(p => p.Id).FirstOrDefault(id => !wordVorher.Contains(id));
			app.Visible = false;
			app.DisplayAlerts = 0;        // wdAlertsNone
			app.AutomationSecurity = 3;   // msoAutomationSecurityForceDisable: Makros bleiben aus
			return app;
		}

		void Abbrechen()
		{
			try { if (warteschlange != null) warteschlange.CompleteAdding(); } catch { }
			foreach (var p in System.Diagnostics.Process.GetProcessesByName("WINWORD"))
				try { if (wordPid != 0 ? p.Id == wordPid : (!wordVorher.Contains(p.Id) && p.StartTime >= wordStart.AddSeconds(-2))) p.Kill(); } catch { }
			// The next AlsPdf call starts a fresh thread, queue and Word.
			arbeiter = null;
			warteschlange = null;
			wordPid = 0;
		}

		public void Dispose()
		{
			if (warteschlange == null) return;
			warteschlange.CompleteAdding();
			// Queued jobs get up to 15 s to finish before Word is killed.
			if (arbeiter != null && !arbeiter.Join(TimeSpan.FromSeconds(15))) Abbrechen();
			arbeiter = null;
			warteschlange = null;
		}
	}
}
