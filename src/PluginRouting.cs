/*
 * Describes one input or output route of a plugin, read from a DataRow. Its text columns name the
 * route kind, the channel use, and which X or Y memory holds the node type and node address; its
 * other columns give numeric offsets and loop multipliers. An unrecognised text value throws
 * PluginException. CompareTo sorts routes by RouteOrder, so mono and left routes come before right
 * ones. GetKeilMemory packs the fields into a KeilMemoryStream whose field names and types
 * InitKeilFormat declares once in the constructor.
 */
using System;

using System.Data;
using System.IO;

class PluginRouting : IComparable<PluginRouting>
 {
     public enum RouteTypes
     {
         /// <summary>
         /// These values are cast to int and written to the BYTE field routeType.
         /// </summary>
         NONE = 0x0000,
         INPUT = 0x0001,
         OUTPUT = 0x0002

     }

     public enum RouteUse
     {
         /// <summary>
         /// These are cast to int for the BYTE field routeUse; RouteOrder maps them to sort keys.
         /// </summary>
         NONE = 0x0000,
         MONO = 0x0001,
         LEFT = 0x0002,
         RIGHT = 0x0003
     }

     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public RouteTypes RouteType;
     RouteUse routeUse;

     /// <summary>
     /// The memory and offset that hold the node type; only XMEM or YMEM get past the DataRow
     /// constructor.
     /// </summary>
     DspParameter.ParameterType nodeTypeMemory;
     int nodeTypeOffset;

     int nodeTypeLoopMultiplier;

     DspParameter.ParameterType nodeAddressMemory;
     int nodeAddressOffset;

     int nodeAddressLoopMultiplier;

     /// <summary>
     /// Created once per instance with its layout declared before any value is written;
     /// GetKeilMemory returns this same instance on every call.
     /// </summary>
     KeilMemoryStream keilMemory;



     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public PluginRouting()
     {
         // Defaults for the parameterless constructor. The DataRow constructor chains here first,
         // so keilMemory exists and has its layout before the row is parsed.
         RouteType = RouteTypes.NONE;
         routeUse = RouteUse.NONE;

         nodeTypeMemory = DspParameter.ParameterType.NONE;
         nodeTypeOffset = 0;

         nodeTypeLoopMultiplier = 0;

         nodeAddressMemory = DspParameter.ParameterType.NONE;
         nodeAddressOffset = 0;

         nodeAddressLoopMultiplier = 0;

         keilMemory = new KeilMemoryStream();

         InitKeilFormat();
     }



     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public PluginRouting(DataRow route)
         : this()
     {
         // Only the type column is trimmed. The other text columns must match apart from case, so
         // stray spaces make them throw.
         switch (route["type"].ToString().ToUpper().Trim())
         {
             case "IN":
                 RouteType = RouteTypes.INPUT;
                 break;

             case "OUT":
                 RouteType = RouteTypes.OUTPUT;
                 break;

             default:
                 RouteType = RouteTypes.NONE;
                 throw new PluginException("Unknown 'type' value '" + route["type"].ToString() + "'.");

         }

         string useString = route["use"].ToString().ToUpper();
         switch (useString)
         {
             case "MONO":
                 routeUse = RouteUse.MONO;
                 break;

             case "LEFT":
                 routeUse = RouteUse.LEFT;
                 break;

             case "RIGHT":
                 routeUse = RouteUse.RIGHT;
                 break;

             default:
                 routeUse = RouteUse.NONE;
                 throw new PluginException("Unknown 'use' value '" + route["use"].ToString() + "'.");

         }

         switch (route["nodeTypeMemory"].ToString().ToUpper())
         {
             case "XMEM":
                 nodeTypeMemory = DspParameter.ParameterType.XMEM;
                 break;

             case "YMEM":
                 nodeTypeMemory = DspParameter.ParameterType.YMEM;
                 break;

             default:
                 nodeTypeMemory = DspParameter.ParameterType.NONE;
                 throw new PluginException("Unknown nodeTypeMemory value '" + route["nodeTypeMemory"].ToString() + "'.");

         }

         // Numeric columns are converted by DspParameter.ConvertStringToInt, and each fills a
         // SHORT field in the packed layout.
         nodeTypeOffset = DspParameter.ConvertStringToInt(route["nodeTypeOffset"].ToString());

         nodeTypeLoopMultiplier = DspParameter.ConvertStringToInt(route["nodeTypeLoopMultiplier"].ToString());

         switch (route["nodeAddressMemory"].ToString().ToUpper())
         {
             case "XMEM":
                 nodeAddressMemory = DspParameter.ParameterType.XMEM;
                 break;

             case "YMEM":
                 nodeAddressMemory = DspParameter.ParameterType.YMEM;
                 break;

             default:
                 nodeAddressMemory = DspParameter.ParameterType.NONE;
                 throw new PluginException("Unknown 'nodeAddressMemory' type '" + route["nodeAddressMemory"].ToString() + "'.");

         }


         nodeAddressOffset = DspParameter.ConvertStringToInt(route["nodeAddressOffset"].ToString());
         nodeAddressLoopMultiplier = DspParameter.ConvertStringToInt(route["nodeAddressLoopMultiplier"].ToString());


     }

     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public int RouteOrder()
     {
         int order;

         // MONO and LEFT share key 0, RIGHT gets 1 and NONE gets 2, so a sort lists mono or left
         // routes first and unset routes last.
         switch (routeUse)
         {
             case RouteUse.MONO:
             case RouteUse.LEFT:
                 order = 0;
                 break;

             case RouteUse.RIGHT:
                 order = 1;
                 break;

             default:
                 order = 2;
                 break;

         }

         return order;
     }

     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public int CompareTo(PluginRouting compareTo)
     {
         int val;

         // Only RouteOrder is compared, so two left routes compare equal and List.Sort may reorder
         // them.
         if (RouteOrder() < compareTo.RouteOrder())
         {
             val = -1;
         }
         else if (RouteOrder() > compareTo.RouteOrder())
         {
             val = 1;
         }
         else
         {
             val = 0;
         }

         return val;
     }


     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     public KeilMemoryStream GetKeilMemory()
     {
         // Each value is written under a field name declared in InitKeilFormat; RouteType and
         // routeUse are cast to int before going into BYTE fields.
         keilMemory.Write("routeType", (int)RouteType);
         keilMemory.Write("routeUse", (int)routeUse);

         keilMemory.Write("nodeTypeMemory", (int)nodeTypeMemory);
         keilMemory.Write("nodeTypeOffset", nodeTypeOffset);

         keilMemory.Write("nodeTypeLoopMultiplier", nodeTypeLoopMultiplier);

         keilMemory.Write("nodeAddressMemory", (int)nodeAddressMemory);
         keilMemory.Write("nodeAddressOffset", nodeAddressOffset);

         keilMemory.Write("nodeAddressLoopMultiplier", nodeAddressLoopMultiplier);

         // Rewinds so that a caller reads the packed fields from the start.
         keilMemory.Seek(0, SeekOrigin.Begin);

         return keilMemory;
     }

     //--------------------------------------------------------------
     //
     //--------------------------------------------------------------
     private void InitKeilFormat()
     {
         // Declares four BYTE fields and then four SHORT fields; this runs once from the
         // constructor, before any Write.
         keilMemory.AddField("routeType", KeilType.BYTE);
         keilMemory.AddField("routeUse", KeilType.BYTE);

         keilMemory.AddField("nodeTypeMemory", KeilType.BYTE);
         keilMemory.AddField("nodeAddressMemory", KeilType.BYTE);

         keilMemory.AddField("nodeTypeOffset", KeilType.SHORT);
         keilMemory.AddField("nodeTypeLoopMultiplier", KeilType.SHORT);

         keilMemory.AddField("nodeAddressOffset", KeilType.SHORT);
         keilMemory.AddField("nodeAddressLoopMultiplier", KeilType.SHORT);


     }



 }
