# Web-join bridge: solo_assist.gd loads this script, adds it as a child and calls setup(_lan).
# It watches join.txt, which DefiladeWebJoin.exe writes in its profile folder, and hands the
# room to the LAN node.
extends Node

var _lan: Node
var _join_file := ""


func setup(lan: Node) -> void:
	_lan = lan
	_join_file = OS.get_environment("LOCALAPPDATA").path_join("DefiladeWebJoin").path_join("join.txt")
	var timer := Timer.new()
	timer.wait_time = 0.5
	timer.timeout.connect(_check_join_file)
	add_child(timer)
	timer.start()


func _check_join_file() -> void:
	if not is_instance_valid(_lan) or not FileAccess.file_exists(_join_file):
		return
	var room := FileAccess.get_file_as_string(_join_file).strip_edges()
	if room != "1" and room != "2":
		return
	DirAccess.remove_absolute(_join_file)
	_lan.call("join_room", int(room))
