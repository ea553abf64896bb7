/*
 * Replaces an element's native title tooltip with a styled paragraph appended to the top window's
 * body. AddTo adds the stylesheet once and binds namespaced mouse handlers. While the tip shows,
 * the title text is moved into element data, the tip follows the pointer, and the title is
 * restored on leave. _activeTip holds the hovered element so ClearTips can restore its title and
 * remove the tip; RemoveTip unbinds the handlers from one element.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
public static class ToolTips
{
	const string Css = @"
.tooltip {
	display: none;
	position:absolute;
	border:1px solid #333;
	background-color:#161616;
	border-radius:5px;
	padding: 2px 10px;
	color:#fff;
	font-size:12px Arial;
	margin-top: -26px;
	margin-right: 0;
	vertical-align: middle;
	line-height: 25px;
	white-space: nowrap;
	overflow: visible;
    z-index: 99;
}
.tooltip:after {
	content: '';
	position: absolute;
	border-style: solid;
	border-width: 5px 9px 5px 0px;
	border-color: transparent #000;
	display: block;
	width: 0;
	z-index: 1;
	left: -9px;
	top: 9px;
}
";

	private static jQueryObject _activeTip;

	public static void AddTo( jQueryObject sel )
	{
		MyCss.AddStyleOnce( typeof( ToolTips ).FullName, Css );
		// The tipAdded flag keeps handlers from being bound twice, and elements with no title get
		// no tip.
		if ( (bool)sel.GetDataValue( "tipAdded" ) )
			return;
		string text = sel.GetAttribute( "title" );
		if ( string.IsNullOrEmpty( text ) )
			return;
		sel.Data( "tipAdded", true )
		.Off( ".tooltip" )
		.On( "mouseenter.tooltip", delegate( jQueryEvent e )
		{
			jQueryObject selThis = _activeTip = jQuery.This;
			string tip = selThis.GetAttribute( "title" );
			// The title is moved into tipText and removed so the browser's own tooltip does not
			// show on top of this one.
			selThis.Data( "tipText", tip ).RemoveAttr( "title" );
			jQuery.FromHtml( "<p class='tooltip AboveHider'></p>" )
			.Text( tip )
			.AppendTo( Window.Top.Document.Body )
			.FadeIn( 400 );
		} )
		.On( "mouseleave.tooltip", delegate( jQueryEvent e )
		{
			_activeTip = null;
			jQueryObject selThis = jQuery.This;
			selThis.Attribute( "title", (string)selThis.GetDataValue( "tipText" ) );
			jQuery.Select( ".tooltip", Window.Top.Document.Body ).Remove();
		} )
		.On( "mousemove.tooltip", delegate( jQueryEvent e )
		{
			int baseLeft = 0;
			int baseTop = 0;
			// If tip within an iframe we need to start positioning it with the offset of the iframe.
			if ( Snsb.JQWin( sel ).FrameElement != null )
			{
				var posv = jQuery.FromElement( (Element)Snsb.JQWin( sel ).FrameElement ).GetOffset();
				baseLeft = posv.Left;
				baseTop = posv.Top;
			}
			int left = baseLeft + e.PageX + 25;
			int top = baseTop + e.PageY + 10;
			jQuery.Select( ".tooltip", Window.Top.Document.Body )
			.CSS( new Dictionary( "top", top, "left", left ) );
		} );
	}

	public static void RemoveTip( jQueryObject el, bool keepTitle )
	{
		if ( (bool)el.GetDataValue( "tipAdded" ) )
		{
			// keepTitle restores tipText as the title; otherwise the title is blanked.
			if ( keepTitle )
				el.Attribute( "title", (string)el.GetDataValue( "tipText" ) );
			else
				el.Attribute( "title", "" );
			el.Off( ".tooltip" );
			el.RemoveData( "tipAdded" );
			jQuery.Select( ".tooltip", Window.Top.Document.Body ).Remove();
		}
		else
		{
			if ( keepTitle )
				el.Attribute( "title", (string)el.GetDataValue( "tipText" ) );
			else
				el.Attribute( "title", "" );
		}
	}

	public static void ClearTips()
	{
		if ( _activeTip != null )
		{
			_activeTip.Attribute( "title", (string)_activeTip.GetDataValue( "tipText" ) );
			jQuery.Select( ".tooltip", Window.Top.Document.Body ).Remove();
			_activeTip = null;
		}
	}
}

}
