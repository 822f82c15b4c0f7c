<%@ WebService Language="C#" Class="ltwsgate.MLAdmin" %>
