using Brabefen.KPI.Resultant;
using System.Xml.Serialization;

namespace Brabefen.KPI.Alerts.Channels
{
}
