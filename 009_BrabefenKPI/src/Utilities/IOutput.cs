/*
 * Output sink contract with plain writes and verbose writes, some taking format arguments.
 */
namespace Brabefen.KPI.Utilities
{
	 public interface IOutput
    {
		 void WriteVerbose(string format, params object[] array);
		 void WriteVerbose(string message);
		 void WriteVerbose();
		 void Write(string message);
		 
    }
}
