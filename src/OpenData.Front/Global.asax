<%@ Application Inherits="OpenData.Front.Bootstrapper.ApplicationBootstrapper" Language="C#" %>
