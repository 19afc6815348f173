/*
 * Accepts error log lines that a panel posts as JSON to api/ErrorLog/submitErrorLogs. It stores
 * them in a new text file under /user/logs, framed by banners that name the sender's IP address
 * and the submission time; the IP and time also appear in the file name. A console line records
 * how many lines arrived, and 200 OK is returned after the write.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Crestron.SimplSharp;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Converters;


namespace RenvoLin.SignalR.Controllers
{
	[Route("api/[controller]")]
	[ApiController]
	public class ErrorLogController : ControllerBase
	{
		[HttpPost("submitErrorLogs")]
		public async Task<IActionResult> PostErrorLogs([FromBody] ErrorLogDto logs)
		{
			var ip = Request.HttpContext.Connection.RemoteIpAddress;
			var path = $"/user/logs/ERROR_LOGS_{ip}_{DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss")}.txt";

			var fileBuilder = new StringBuilder();
			fileBuilder.Append("--------------------------------------------\n");
			fileBuilder.Append("Error logs from panel\n");
			fileBuilder.Append($"Submitted on: {DateTime.Now.ToString("yyyy-dd-M--HH-mm-ss")}\n");
			fileBuilder.Append($"Submitted by: {ip}\n");
			fileBuilder.Append("--------------------------------------------\n");

			fileBuilder.Append("\n");

			// Each submitted string becomes one line, in the order received.
			foreach (string log in logs.Logs)
			{
				fileBuilder.AppendLine(log);
			}

			fileBuilder.Append("\n");
			fileBuilder.Append("--------------------------------------------\n");
			fileBuilder.Append("End of logs\n");
			fileBuilder.Append("--------------------------------------------\n");
			CrestronConsole.PrintLine($"[{ip}] Received {logs.Logs.Length} error logs.");
			FileFunctions.WriteFile(path, fileBuilder.ToString());

			return Ok();
		}
	}

	public class ErrorLogDto
	{
		public string[] Logs { get; set; }
	}
}
