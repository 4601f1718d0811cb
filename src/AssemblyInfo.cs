[assembly: System.Reflection.AssemblyCompany("ООО Разработчик")]
[assembly: System.Reflection.AssemblyProduct("Титан-ПОС")]
[assembly: System.Reflection.AssemblyCopyright("Copyright © ООО Разработчик 2020")]

[assembly: System.Resources.NeutralResourcesLanguage("RU-ru")]

[assembly: Resto.Front.Api.Attributes.JetBrains.PluginTitle("Интеграция с титан-ПОС-смарт")]
[assembly: Resto.Front.Api.Attributes.JetBrains.PluginDescription("Интеграция с титан-ПОС-смарт")]
[assembly: Resto.Front.Api.Attributes.JetBrains.PluginVendor("ООО Разработчик")]
