/*
 * Runs the program as a Windows service: start creates the unit manager, loads settings, starts
 * the server and records the start time; stop stops the server.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using NordeTo;

public sealed class CashRegisterService : ServiceBase
{
	public CashRegisterService()
	{
		this.InitializeComponent();
	}

	protected override void OnStart(string[] args)
	{
		Global.UnitManager = new UnitManager();
		Global.LoadSettings(true);
		Global.StartServer(true);
		// The start time is recorded only after the server has started.
		Global.DateStart = DateTime.Now;
	}

	protected override void OnStop()
	{
		Global.StopServer(true);
	}

	private void InitializeComponent()
	{
		this.components = new Container();
		base.ServiceName = Global.NameService;
		Global.DateStart = default(DateTime);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private IContainer components;
}
