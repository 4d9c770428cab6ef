// The portal's own browser functions, loaded after Debian's jQuery: those the scripts of the ConditionScript
// and CalculationScript components call, and those the field views call.
var jquery = jQuery;

// The generated scripts trim with jQuery.trim, which newer jQuery versions no longer have.
if (!jQuery.trim) jQuery.trim = function (s) { return s == null ? '' : String(s).trim(); };

// A number as users write it: a sign, digits (spaces between groups) and a decimal comma or point.
function isNumeric(value) {
	return /^\s*[-+]?\d[\d ]*([.,]\d+)?\s*$/.test(value) || /^\s*[-+]?[.,]\d+\s*$/.test(value);
}

// A date as dd.mm.yyyy (or yyyy-mm-dd) as the time of its midnight in UTC, as the server counts it; null when it is none.
function dateValue(value) {
	var m = /^\s*(\d{1,2})\.(\d{1,2})\.(\d{4})\s*$/.exec(value), iso = /^\s*(\d{4})-(\d{2})-(\d{2})\s*$/.exec(value);
	var d = m ? [+m[3], +m[2], +m[1]] : iso ? [+iso[1], +iso[2], +iso[3]] : null;
	if (!d) return null;
	var t = new Date(Date.UTC(d[0], d[1] - 1, d[2]));
	return t.getUTCFullYear() == d[0] && t.getUTCMonth() == d[1] - 1 && t.getUTCDate() == d[2] ? t.getTime() : null;
}

function isDate(value) {
	return dateValue(value) != null;
}

// The date calculations read the fields with Date.parse, which does not know dd.mm.yyyy.
(function (parse) {
	Date.parse = function (s) { var t = dateValue(s); return t != null ? t : parse(s); };
})(Date.parse);

// In a grid a condition shows or hides a cell's field: its column (header, cells, footer) shows while a row shows it.
function hideTableColumnHeader(outputField) {
	var cell = jquery(outputField).closest('td'), table = cell.closest('table'), n = cell.index() + 1;
	var shown = table.children('tbody').children('tr').children(':nth-child(' + n + ')').children('div,fieldset')
		.filter(function () { return this.style.display != 'none'; }).length;
	table.find('tr').children(':nth-child(' + n + ')').css('display', shown ? '' : 'none');
}

// The portal's pages grow with their content; a page in an iframe tells its height through iframeResizePipe.
function setSkjemaContainerHeight() {
}

// Tells the page holding the portal's iframe the page's height: opens url (a page of that site) in a hidden
// iframe with the height after '#'.
function iframeResizePipe(url) {
	var pipe = document.getElementById('iframeResizePipe') || jquery('<iframe id="iframeResizePipe" hidden></iframe>').appendTo('body')[0];
	pipe.src = url + '#' + document.body.scrollHeight;
}

// The calendar of a date field (DateCalendarBox.vm): the month of its date (or today's), step months on;
// the day names as data-format says. Shown again without a step, it closes.
function showCalendar(id, step) {
	var box = jquery('#' + id + '_calendar'), two = function (n) { return (n < 10 ? '0' : '') + n; };
	if (step == null && box.children().length) { box.empty().removeData('month'); return; }
	var d = new Date(box.data('month') || dateValue(document.getElementById(id).value) || Date.now());
	d = new Date(Date.UTC(d.getUTCFullYear(), d.getUTCMonth() + (step || 0), 1));
	box.data('month', d.getTime());
	var nav = String(box.data('nav')).split(','), format = box.data('format');
	var html = '<table><caption><button type="button" title="' + nav[0] + '" onclick="showCalendar(\'' + id + '\', -1)">&lt;</button> '
		+ String(box.data('months')).split(',')[d.getUTCMonth()] + ' ' + d.getUTCFullYear()
		+ ' <button type="button" title="' + nav[1] + '" onclick="showCalendar(\'' + id + '\', 1)">&gt;</button></caption>';
	if (format != 'SHOW_HEADER_NONE')
		html += '<tr>' + jQuery.map(String(box.data('days')).split(','), function (n) { return '<th>' + (format == 'SHOW_HEADER_SHORT' ? n.substr(0, 2) : n) + '</th>'; }).join('') + '</tr>';
	var first = (d.getUTCDay() + 6) % 7, days = new Date(Date.UTC(d.getUTCFullYear(), d.getUTCMonth() + 1, 0)).getUTCDate();
	for (var i = 0; i < first + days; i++) {
		var day = i - first + 1, date = two(day) + '.' + two(d.getUTCMonth() + 1) + '.' + d.getUTCFullYear();
		html += (i % 7 == 0 ? '<tr>' : '') + (day < 1 ? '<td></td>' : '<td><button type="button" onclick="pickDate(\'' + id + '\', \'' + date + '\')">' + day + '</button></td>');
	}
	box.html(html + '</table>');
}

function pickDate(id, date) {
	jquery('#' + id).val(date).change();
	showCalendar(id);
}

// The viewer's page once its session has ended: when the session's timeout (minutes, SessionTimeOutFilter) has
// passed without a request, the form gives way to the session timeout message, asked for by AJAX.
function sessionTimeout(minutes, messageUrl, formUrl) {
	var timer, ended = false;
	function restart() {
		clearTimeout(timer);
		timer = setTimeout(function () {
			ended = true;
			jquery.get(messageUrl, { url: formUrl }, function (html) { jquery('div.viewer').replaceWith(html); });
		}, minutes * 60000);
	}
	jquery(document).on('ajaxSend', function () { if (!ended) restart(); });
	restart();
}

// Once the page is there, every field shows as its conditions say with the values the browser has.
jQuery(function () {
	for (var name in window)
		if (/^condition_/.test(name) && typeof window[name] == 'function') window[name]();
});
