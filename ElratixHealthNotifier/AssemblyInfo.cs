// log4net reads its configuration from the service's App.config.
[assembly: log4net.Config.XmlConfigurator]
